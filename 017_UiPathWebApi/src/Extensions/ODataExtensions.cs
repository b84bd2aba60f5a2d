/*
 * Turns the parsed OData query options of a request into flat strings and numbers that service
 * code can use without the OData parser types. Extract collects a search string from the filter, a
 * dotted sort path from the first order-by key, the raw select list, paging values and every
 * expanded path into a ContainsQueryOptions object, using LoadExpandedItems to walk nested
 * $expand. GetExpandProperties walks the same expand tree through RecursiveGetExpandPropertyName
 * but keeps only the deepest path of each branch. Both walks build new lists, so calls share no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using Microsoft.OData.UriParser;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using UiPath.Core.Model;
using UiPath.Core.Services;

namespace UiPath.WebApi.Extensions
{
    /// <summary>
    /// A set of extensions for ODataQueryOptions
    /// </summary>
    public static partial class ODataExtensions
    {
        /// <summary>
        /// Only simple filter shapes are read: a binary comparison whose right side is a constant
        /// or a function call with a constant argument, or a bare function call such as
        /// contains(Name,'bot'), whose constant 'bot' becomes the search string. Any other filter,
        /// including an and/or of comparisons, leaves the search string empty.
        /// </summary>
        public static ContainsQueryOptions Extract<T>(this ODataQueryOptions<T> query) where T : class
        {
            var filterOption = query.Filter?.FilterClause.Expression;

            var searchString = string.Empty;
            var sortExpression = string.Empty;
            var sortAscending = true;
            string[] selectArray = null;
            var expandList = new List<string>();

            if (filterOption is BinaryOperatorNode optionNode)
            {
                var right = optionNode.Right as ConstantNode;
                if(right == null)
                {
                    var functionNode = optionNode.Right as SingleValueFunctionCallNode;
                    // Covers a right side such as tolower('Abc'), whose first constant argument is
                    // used.
                    right = functionNode?.Parameters.FirstOrDefault(x => x.Kind == QueryNodeKind.Constant) as ConstantNode;
                }

                if (right != null)
                {
                    // The constant's value is turned into text whatever its type, so Id eq 5 gives
                    // "5".
                    searchString = right.Value.ToString();
                }
            }
            else if (filterOption is SingleValueFunctionCallNode)
            {
                var node = (SingleValueFunctionCallNode) filterOption;

                var right = node.Parameters.FirstOrDefault(x => x.Kind == QueryNodeKind.Constant) as ConstantNode;

                // it's important to set this not to null, as the filter may come in different form
                searchString = right?.Value.ToString() ?? string.Empty;
            }

            // Only the first order-by key is read; any thenby keys are ignored.
            if (query.OrderBy != null && query.OrderBy.OrderByClause.Expression is SingleValuePropertyAccessNode)
            {
                var listOfEdmNames = new List<string>();
                // The sort key was checked above to be a plain property access, so the cast holds;
                // other sort keys, for example a function call, leave the sort unset.
                var firstOrderBy = (SingleValuePropertyAccessNode) query.OrderBy.OrderByClause.Expression;

                listOfEdmNames.Add(firstOrderBy.Property.Name);
                var currentHierarchicElement = firstOrderBy;
                var navigationProperty = GetNavigationProperty(currentHierarchicElement);

                // Walks outward from the sorted property: each navigation name returned by
                // GetNavigationProperty goes to the front, and the walk moves on to the node's
                // source while that is itself a property access. If orderby Robot/Name yields
                // "Robot" on the first call and Name's source is not a property access, the list
                // becomes [Robot, Name] and the sort expression becomes Robot.Name.
                while (navigationProperty != null)
                {
                    listOfEdmNames.Insert(0, navigationProperty);
                    currentHierarchicElement = currentHierarchicElement.Source as SingleValuePropertyAccessNode;

                    if (currentHierarchicElement == null)
                    {
                        break;
                    }
                    navigationProperty = GetNavigationProperty(currentHierarchicElement);
                }// Get all older parents

                // Aggregate needs a non-empty list, and this one always holds at least the sorted
                // property's name.
                sortExpression = listOfEdmNames.Aggregate((a, b) => a + "." + b);
                // A descending key sets SortAscending to false; with no usable order-by the
                // default true stays.
                sortAscending = query.OrderBy != null &&
                                query.OrderBy.OrderByClause.Direction == OrderByDirection.Ascending;
            }

            if (query.SelectExpand != null)
            {
                if (query.SelectExpand.RawSelect != null)
                {
                    // The raw select text is split on commas, so "Id,Name" gives [Id, Name];
                    // without $select SelectItems stays null rather than empty.
                    selectArray = query.SelectExpand.RawSelect.Split(',').ToArray();
                }

                if (query.SelectExpand.RawExpand != null)
                {
                    // Select items that are not expansions cast to null and add nothing, since
                    // LoadExpandedItems returns an empty list for null.
                    foreach (var selectItem in query.SelectExpand.SelectExpandClause.SelectedItems)
                    {
                        var expandItem = selectItem as ExpandedNavigationSelectItem;
                        expandList.AddRange(LoadExpandedItems(string.Empty, expandItem));
                    }
                }
            }

            // Absent $skip and $top give 0, and an empty search string still yields one empty term
            // because Split returns the whole string.
            var options = new ContainsQueryOptions
            {
                ContainsSearchString = searchString,
                ContainsTerms = searchString.Split(' '),
                SortExpression = sortExpression,
                SortAscending = sortAscending,
                Skip = query.Skip?.Value ?? 0,
                Take = query.Top?.Value ?? 0,
                SelectItems = selectArray,
                ExpandItems = expandList.ToArray()
            };

            return options;
        }

        /// <summary>
        /// Extract all the properties involved in the expansion tree.
        /// </summary>
        /// <typeparam name="TEntity">Generic type param</typeparam>
        /// <param name="inner">Query options from where the filter, sorting and expansions are extracted.</param>
        /// <returns>Set of properties used in expansion.</returns>
        public static List<string> GetExpandProperties<TEntity>(this ODataQueryOptions<TEntity> inner)
        {
            var result = new List<string>();

            // With no select/expand clause the result is an empty list, not null.
            if (inner.SelectExpand?.SelectExpandClause?.SelectedItems == null)
            {
                return result;
            }

            foreach (var selectItem in inner.SelectExpand.SelectExpandClause.SelectedItems)
            {
                if (!(selectItem is ExpandedNavigationSelectItem expandProp))
                {
                    continue;
                }

                var names = RecursiveGetExpandPropertyName(expandProp);
                if (names.Any())
                {
                    result.AddRange(names);
                }
            }

            return result;
        }


        /// <summary>
        /// Recursively construct the expansion tree stating from a expansion navigation item to the deepest leaf of the tree.
        /// </summary>
        /// <param name="nav">Cardinal point from where the expansion needs to be done.</param>
        /// <param name="property">Property towards the expansion will happen.</param>
        private static List<string> RecursiveGetExpandPropertyName(ExpandedNavigationSelectItem nav, string property = null)
        {
            var result = new List<string>();
            // Only the first path segment is read, and only when it is a navigation property
            // segment; otherwise the branch adds nothing.
            var propertyName = (nav.PathToNavigationProperty?.FirstOrDefault() as NavigationPropertySegment)?.NavigationProperty?.Name;

            if (propertyName == null)
            {
                return result;
            }

            var propertyPath = property != null ? $"{property}.{propertyName}" : propertyName;

            // A node with nested items returns only what its nested expansions produce, so
            // $expand=A($expand=B) gives [A.B] without A. If none of the nested items are
            // expansions, the node contributes nothing.
            if (nav.SelectAndExpand?.SelectedItems != null && nav.SelectAndExpand.SelectedItems.Any())
            {
                foreach (var item in nav.SelectAndExpand.SelectedItems)
                {
                    if (!(item is ExpandedNavigationSelectItem expand))
                    {
                        continue;
                    }

                    var names = RecursiveGetExpandPropertyName(expand, propertyPath);
                    if(names.Any())
                    {
                        result.AddRange(names);
                    }
                }
                return result;
            }

            // A leaf contributes its full dotted path from the root.
            result.Add(propertyPath);
            return result;
        }

        /// <summary>
        /// Extract all expanded nodes with all property combinations.
        /// </summary>
        /// <param name="source">Starting expanded node.</param>
        /// <param name="navigationItem">Expanded node properties.</param>
        private static IEnumerable<string> LoadExpandedItems(string source, ExpandedNavigationSelectItem navigationItem)
        {
            var expanded = new List<string>();
            if (navigationItem?.PathToNavigationProperty == null)
            {
                return expanded;
            }

            var item = navigationItem.PathToNavigationProperty.FirstSegment;

            if (item != null)
            {
                var identifier = item.Identifier;
                // Every level is recorded, so $expand=A($expand=B) gives [A, A.B].
                var expand = string.IsNullOrEmpty(source) ? identifier : $"{source}.{identifier}";
                expanded.Add(expand);

                if (navigationItem.SelectAndExpand?.SelectedItems != null)
                {
                    foreach (var expandedItem in navigationItem.SelectAndExpand.SelectedItems)
                    {
                        // Nested items that are not expansions cast to null and return an empty
                        // list.
                        expanded.AddRange(LoadExpandedItems(expand, expandedItem as ExpandedNavigationSelectItem));
                    }
                }
            }

            return expanded;
        }

        /// <summary>
        /// Class that stores the extracted query options.
        /// </summary>
        public class ContainsQueryOptions
        {
            public IEnumerable<string> ContainsTerms { get; set; }

            public string ContainsSearchString { get; set; }

            public string SortExpression { get; set; }

            public bool SortAscending { get; set; }

            public int Skip { get; set; }

            public int Take { get; set; }

            public string[] SelectItems { get; set; }

            public string[] ExpandItems { get; set; }
        }
    }
}

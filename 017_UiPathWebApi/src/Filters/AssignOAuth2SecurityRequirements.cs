/*
 * Swashbuckle operation filter that puts the permissions required by an action's
 * UiPathApiAuthorize filters in front of the operation description, or a plain authentication
 * notice when none are listed. It collects those attributes from the action's filter pipeline and
 * turns each one's permission list into an "and" or "or" phrase. It then joins the groups with
 * "and" and places the result ahead of any existing description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Swashbuckle.Swagger;
using System.Web.Http.Description;
using UiPath.WebApi.Authorization;

#pragma warning disable 1591

namespace UiPath.WebApi.Filters
{
    public class AssignOAuth2SecurityRequirements : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            var authAttributes = apiDescription.ActionDescriptor.GetFilterPipeline()
                        .Select(filterInfo => filterInfo.Instance)
                        .OfType<UiPathApiAuthorize>().ToList();

            // Actions with no such attribute keep their description unchanged.
            if (!authAttributes.Any())
                return;
            
            var moreThanOnePermissionsGroup = authAttributes.Count > 1;
            
            var permissionsAttributes = new List<string>();
            foreach (var authAttribute in authAttributes)
            {
                var permissions = authAttribute.Permissions;
                if (permissions.Any())
                {
                    var requireAll = authAttribute.RequireAllPermissions;

                    var authAttributeString = GetAuthParametersAsString(permissions, requireAll);

                    // With two attributes, e.g. [A, B] require-all and [C] any, the result is "(A
                    // and B) and (C)"; a single group gets no parentheses. Attributes with empty
                    // lists add no group but still count toward the parentheses decision.
                    permissionsAttributes.Add(moreThanOnePermissionsGroup
                        ? "(" + authAttributeString + ")"
                        : authAttributeString);
                }
            }

            string summaryPrefix;

            if (permissionsAttributes.Any())
            {
                summaryPrefix = $" Required permissions: {string.Join(" and ", permissionsAttributes)}.";
            }
            else
            {
                // Reached when attributes exist but none lists permissions; unlike the permissions
                // text, this one has no leading space.
                summaryPrefix = "Requires authentication.";
            }

            if (string.IsNullOrEmpty(operation.description))
            {
                operation.description = summaryPrefix;
                return;
            }
            
            // An existing description is kept after a blank line.
            operation.description = summaryPrefix + Environment.NewLine + Environment.NewLine + operation.description;
        }

        /// <summary>
        /// Joins the scopes with " and " when requireAll is set, else with " or ", e.g. ["Read",
        /// "Write"] gives "Read or Write".
        /// </summary>
        private static string GetAuthParametersAsString(string[] scopes, bool requireAll)
        {
            var builder = new StringBuilder();

            var keyword = requireAll ? "and" : "or";

            builder.Append(string.Join($" {keyword} ", scopes));
            
            return builder.ToString();
        }
    }
}

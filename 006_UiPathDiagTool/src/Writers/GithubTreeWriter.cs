/*
 * Renders a diagnostic item tree as Markdown text. Plain strings are written as they are, text and
 * errors as fenced code blocks, collections line by line, key/value pairs as "name: value", named
 * items as collapsible HTML details sections, and tables as pipe tables. WriteString picks the
 * WriteImpl overload by the item's runtime type, and every overload recurses through WriteString,
 * so nested items are dispatched the same way.
 */
using System;
using System.Linq;
using UiPath.DiagTool.Tree;

namespace UiPath.DiagTool.Writers
{
    internal class GithubTreeWriter : StringTreeWriter
    {
        /// <summary>
        /// Nesting level of the NamedItem sections currently being written; it drives the summary
        /// indentation.
        /// </summary>
        private int _namingDepth;

        public override string WriteString(ITreeItem item)
        {
            try
            {
                // The dynamic cast makes overload resolution run at runtime on the concrete item
                // type; a type with no matching overload raises RuntimeBinderException.
                return WriteImpl((dynamic)item);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                throw new Exception($"DiagTool: {GetType()} does not know how to write {item.GetType()}");
            }
        }

        private string WriteImpl(StringItem str)
        {
            return str.Value;
        }

        private string WriteImpl(TextItem str)
        {
            return "```\n" + str.Value.Trim() + "\n```\n";
        }

        private string WriteImpl(ErrorItem err)
        {
            return WriteImpl(new TextItem("/* DiagTool: Exception thrown */\n" + err.Value.Trim()));
        }

        private string WriteImpl(CollectionItem col)
        {
            // Each child ends with a newline; an empty collection yields an empty string.
            return col.Aggregate("", (working, next) => working + WriteString(next) + "\n");
        }

        private string WriteImpl(KeyValueItem item)
        {
            return $"{item.Name}: {WriteString(item.Value)}";
        }

        private string WriteImpl(NamedItem named)
        {
            // The depth is incremented here and restored in finally, so it stays correct even when
            // a child throws.
            _namingDepth++;
            try
            {
                // Adds three non-breaking spaces per level below the top: depth 1 gives none, and
                // depth 3 gives six.
                var beforeString = string.Concat(Enumerable.Repeat("&nbsp;&nbsp;&nbsp;", _namingDepth - 1).ToArray());
                var str = "";
                str += $"<details>\n";
                str += $"<summary>{beforeString + named.Name}</summary>\n";
                str += "\n" + WriteString(named.Value);
                str += $"\n</details>";
                return str;
            }
            finally { _namingDepth--; }
        }

        private string WriteImpl(TableItem tableIt)
        {
            var table = tableIt.Table;
            if (table.Rows.Count == 0)
                return ""; // skip empty tables
            var str = "";
            // HEADER
            foreach (var col in table.Columns)
            {
                var column = (System.Data.DataColumn)col;
                str += column.ColumnName + "|";
            }
            str += "\n";
            // --- Underline ---
            foreach (var col in table.Columns)
            {
                str += "-|";
            }
            str += "\n";
            // --- Rows ---
            foreach (System.Data.DataRow row in table.Rows)
            {
                foreach (object item in row.ItemArray)
                {
                    // Empty cells, including DBNull values whose ToString is empty, get a
                    // non-breaking space so the cell still has content.
                    if (item.ToString() == "")
                    {
                        str += "\u00A0|";
                        continue;
                    }
                    var itemStr = item.ToString() + "|";
                    itemStr = itemStr.Replace("`", @"\`");
                    // Dropping carriage returns and turning line feeds into <br> keeps a
                    // multi-line value inside one table row.
                    itemStr = itemStr.Replace("\r", "").Replace("\n", "<br>");
                    str += itemStr;
                }

                str += "\n";
            }
            return str;
        }
    }
}

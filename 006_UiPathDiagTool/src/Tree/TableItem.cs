using System.Data;

namespace UiPath.DiagTool.Tree
{
    /// <summary>
    /// A table of rows under named columns.
    /// </summary>
    internal class TableItem : ITreeItem
    {
        public DataTable Table { get; private set; }

        public TableItem(DataTable table)
        {
            Table = table;
        }
    }
}

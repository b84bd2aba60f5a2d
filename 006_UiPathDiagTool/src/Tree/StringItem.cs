namespace UiPath.DiagTool.Tree
{
    /// <summary>
    /// Tree leaf holding one line of plain text, written as is.
    /// </summary>
    internal class StringItem : ITreeItem
    {
        public string Value { get; private set; }

        public StringItem(string value)
        {
            Value = value;
        }
    }
}

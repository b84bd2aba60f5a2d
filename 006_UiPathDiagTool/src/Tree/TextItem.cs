namespace UiPath.DiagTool.Tree
{
    /// <summary>
    /// Tree leaf holding a block of text, written as a code block.
    /// </summary>
    internal class TextItem : ITreeItem
    {
        public string Value { get; private set; }

        public TextItem(string value)
        {
            Value = value;
        }
    }
}

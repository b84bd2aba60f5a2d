namespace UiPath.DiagTool.Tree
{
    /// <summary>
    /// A titled section of the report holding one item.
    /// </summary>
    internal class NamedItem : ITreeItem
    {
        public string Name { get; private set; }
        public ITreeItem Value { get; private set; }

        public NamedItem(string name, ITreeItem value)
        {
            Name = name;
            Value = value;
        }
    }
}

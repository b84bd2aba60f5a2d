namespace UiPath.DiagTool.Tree
{
    /// <summary>
    /// A value with its key, written on one line.
    /// </summary>
    internal class KeyValueItem : ITreeItem
    {
        public string Name { get; private set; }
        public ITreeItem Value { get; private set; }

        public KeyValueItem(string name, ITreeItem value)
        {
            Name = name;
            Value = value;
        }
    }
}

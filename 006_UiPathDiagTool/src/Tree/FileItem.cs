namespace UiPath.DiagTool.Tree
{
    /// <summary>
    /// An item meant to be a file of its own, named by Name, rather than part of the text.
    /// </summary>
    internal class FileItem : ITreeItem
    {
        public string Name { get; private set; }
        public ITreeItem Value { get; private set; }

        public FileItem(string name, ITreeItem value)
        {
            Name = name;
            Value = value;
        }
    }
}

namespace UiPath.DiagTool.Tree
{
    /// <summary>
    /// A node of the report tree an info provider builds; writers pick their output by its type.
    /// </summary>
    internal interface ITreeItem
    {
    }
}

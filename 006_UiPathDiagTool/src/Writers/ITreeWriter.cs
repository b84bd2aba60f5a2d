using UiPath.DiagTool.Tree;

namespace UiPath.DiagTool.Writers
{
    /// <summary>
    /// Renders a report tree into the bytes a destination receives.
    /// </summary>
    internal interface ITreeWriter
    {
        byte[] WriteBytes(ITreeItem item);
    }
}

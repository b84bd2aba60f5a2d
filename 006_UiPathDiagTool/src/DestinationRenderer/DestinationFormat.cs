namespace UiPath.DiagTool.DestinationRenderer
{
    /// <summary>
    /// The format a destination asks the report to be written in.
    /// </summary>
    internal enum DestinationFormat
    {
        Github,
    }
}

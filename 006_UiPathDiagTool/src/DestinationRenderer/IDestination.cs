namespace UiPath.DiagTool.DestinationRenderer
{
    /// <summary>
    /// Where the report goes: it names its format and takes the written bytes.
    /// </summary>
    internal interface IDestination
    {
        DestinationFormat Format { get; }

        void Send(byte[] data);
    }
}

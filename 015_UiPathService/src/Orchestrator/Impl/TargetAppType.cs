namespace UiPath.Service.Orchestrator.Impl
{
    /// <summary>
    /// Values of JobModel.Type for jobs the server starts.
    /// </summary>
    internal static class TargetAppType
    {
        public const int Windows = 1;
    }
}

namespace UiPath.Studio.Workflow.Wizards.Recording
{
    /// <summary>
    /// The kind of application a recording targets.
    /// </summary>
    public enum RecordingProfile
    {
        Citrix,
        Web,
        Basic,
        Desktop
    }
}

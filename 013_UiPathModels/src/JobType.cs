namespace UiPath.Models
{
    /// <summary>
    /// Values of JobModel.Type.
    /// </summary>
    public static class JobType
    {
        public const int User = 0;
    }
}

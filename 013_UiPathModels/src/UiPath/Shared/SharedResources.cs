/*
 * Constant key names for JSON log fields. JsonLogProcessor uses MessageKey, LevelKey, LogTypeKey,
 * TimeStampKey and FingerprintKey for the fields it always writes. Because constants are compiled
 * into callers, changing a value requires rebuilding every assembly that uses it.
 */
namespace UiPath.Shared
{
    public static class SharedResources
    {
        public const string LevelKey = "level";
        public const string MessageKey = "message";
        public const string LogTypeKey = "logType";
        public const string ProcessNameKey = "processName";
        public const string ProcessVersionKey = "processVersion";
        public const string TimeStampKey = "timeStamp";
        public const string WindowsIdentityKey = "windowsIdentity";
        public const string MachineNameKey = "machineName";
        public const string RobotNameKey = "robotName";
        public const string FileNameKey = "fileName";
        public const string TotalExecutionTime = "totalExecutionTime";
        public const string ExecutionTimeSeconds = "totalExecutionTimeInSeconds";
        public const string JobId = "jobId";
        public const string FingerprintKey = "fingerprint";
    }
}

namespace UiPath.Core.Enums
{
    public enum RobotState
    {
        Available = 0,
        Busy = 1,
        Disconnected = 2,
        Unknown = 3,
        NotResponding = 4,
        Executing = Busy,
        Idle = 6,
        Stopped = 7
    }

    public enum JobState
    {
        Pending = 0,
        Running = 1,
        Stopping = 2,
        Terminating = 3,
        Faulted = 4,
        Successful = 5,
        Canceled = 6,
        Stopped = 7
    }

    public enum RobotType
    {
        NonProduction = 0,
        Attended = 1,
        Unattended = 2,
        Development = 3,
        AttendedProd = 4
    }

    public enum EnvironmentType
    {
        Dev = 0,
        Test = 1,
        Prod = 2
    }

    public enum StartStrategies
    {
        All = 0,
        Specific = -1,
        OnlyOne = 1,
        ModernJobsCount = -2
    }

    public enum StopStrategy
    {
        SoftStop = 1,
        Kill = 2
    }

    public enum JobSource
    {
        Manual = 0,
        Schedule = 1,
        Agent = 2
    }

    public enum LogLevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
        Fatal = 5
    }

    /// <summary>
    /// Holds the names of every part that audits: the entry actions the data layer records
    /// (Added, Modified, Deleted, Unchanged) and the operations, one value under each name the
    /// parts give it.
    /// </summary>
    public enum AuditAction
    {
        None = 0,
        Added,
        Modified,
        Deleted,
        Unchanged,
        Create,
        Update,
        Delete,
        Associate,
        ChangePassword,
        ChangeStatus,
        Start,
        Stop,
        Import,
        Upload,
        RegisterTenant,
        // The web API's names of the same operations.
        Add = Create,
        Insert = Create,
        Created = Create,
        Edit = Update,
        Updated = Update,
        AddedRemoved = Associate,
        RemoveUsersFromRole = Associate,
        UsersUpdated = Associate,
        PasswordChanged = ChangePassword,
        StatusChanged = ChangeStatus,
        SettingSchedulesEnabled = ChangeStatus,
        Execute = Start,
        Imported = Import,
        Uploaded = Upload
    }

    public enum AuditComponent
    {
        None = 0,
        Asset,
        Comment,
        Environment,
        Job,
        License,
        OrganizationUnit,
        Package,
        Process,
        Queue,
        Robot,
        Role,
        Schedule,
        Settings,
        Tenant,
        User,
        UserOrganizationUnit,
        UserRole,
        // Other names of the same components: the web API's releases are processes, its processes
        // packages, and queue item comments are audited as the queue transaction.
        Assets = Asset,
        QueueTransaction = Comment,
        Config = Settings,
        Environments = Environment,
        Jobs = Job,
        Processes = Package,
        Releases = Process,
        Robots = Robot,
        Roles = Role,
        ProcessSchedule = Schedule,
        ProcessSchedules = Schedule,
        Tenants = Tenant,
        Users = User,
        UserOu = UserOrganizationUnit
    }

    public enum AuditVersion
    {
        Version1 = 1
    }
}

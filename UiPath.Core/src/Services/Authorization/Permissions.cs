namespace UiPath.Core.Services.Authorization
{
    /// <summary>
    /// The actions of a permission group; a granted action is the permission "Group.Action".
    /// </summary>
    public class PermissionTypes
    {
        public bool View { get; set; }

        public bool Edit { get; set; }

        public bool Create { get; set; }

        public bool Delete { get; set; }

        public static PermissionTypes All => new PermissionTypes { View = true, Edit = true, Create = true, Delete = true };
    }

    /// <summary>
    /// The permission groups; a group left null is not granted.
    /// </summary>
    public class PermissionsList
    {
        public PermissionTypes Alerts { get; set; }

        public PermissionTypes Assets { get; set; }

        public PermissionTypes Audit { get; set; }

        public PermissionTypes Environments { get; set; }

        public PermissionTypes Jobs { get; set; }

        public PermissionTypes Logs { get; set; }

        public PermissionTypes Packages { get; set; }

        public PermissionTypes Processes { get; set; }

        public PermissionTypes Queues { get; set; }

        public PermissionTypes Robots { get; set; }

        public PermissionTypes Roles { get; set; }

        public PermissionTypes Schedules { get; set; }

        public PermissionTypes Settings { get; set; }

        public PermissionTypes Transactions { get; set; }

        public PermissionTypes Units { get; set; }

        public PermissionTypes Users { get; set; }
    }

    /// <summary>
    /// The permissions of the static roles, one property per role name.
    /// </summary>
    public class ApplicationPermissions
    {
        /// <summary>
        /// Every action of every group.
        /// </summary>
        public PermissionsList Administrator { get; } = new PermissionsList
        {
            Alerts = PermissionTypes.All,
            Assets = PermissionTypes.All,
            Audit = PermissionTypes.All,
            Environments = PermissionTypes.All,
            Jobs = PermissionTypes.All,
            Logs = PermissionTypes.All,
            Packages = PermissionTypes.All,
            Processes = PermissionTypes.All,
            Queues = PermissionTypes.All,
            Robots = PermissionTypes.All,
            Roles = PermissionTypes.All,
            Schedules = PermissionTypes.All,
            Settings = PermissionTypes.All,
            Transactions = PermissionTypes.All,
            Units = PermissionTypes.All,
            Users = PermissionTypes.All
        };

        /// <summary>
        /// What a robot needs to run processes: read its processes, assets and queues, work
        /// transactions and jobs, and write logs.
        /// </summary>
        public PermissionsList Robot { get; } = new PermissionsList
        {
            Assets = new PermissionTypes { View = true },
            Jobs = new PermissionTypes { View = true, Create = true, Edit = true },
            Logs = new PermissionTypes { Create = true },
            Packages = new PermissionTypes { View = true },
            Processes = new PermissionTypes { View = true },
            Queues = new PermissionTypes { View = true },
            Robots = new PermissionTypes { View = true },
            Settings = new PermissionTypes { View = true },
            Transactions = new PermissionTypes { View = true, Create = true, Edit = true }
        };
    }
}

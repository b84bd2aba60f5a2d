-- SQLite schema of the tables UiPathDbContext maps, applied when the database is new (SQLite runs no EF6 migrations).
CREATE TABLE [Assets] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] nvarchar NOT NULL,
    [CanBeDeleted] bit NOT NULL,
    [ValueScope] int NOT NULL,
    [ValueType] int NOT NULL,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE UNIQUE INDEX [IX_Name_Assets] ON [Assets] ([Name], [TenantId], [OrganizationUnitId]) WHERE [DeletionTime] IS NULL;
CREATE TABLE [AssetValues] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [AssetId] integer NOT NULL,
    [RobotId] integer,
    [ReleaseId] integer,
    [ValueType] int NOT NULL DEFAULT 0,
    [Value] nvarchar,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_AssetId_AssetValues] ON [AssetValues] ([AssetId]);
CREATE INDEX [IX_RobotId_AssetValues] ON [AssetValues] ([RobotId]);
CREATE INDEX [IX_ReleaseId_AssetValues] ON [AssetValues] ([ReleaseId]);
CREATE TABLE [AuditLogEntities] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [AuditLogId] integer NOT NULL,
    [EntityId] integer,
    [EntityName] nvarchar,
    [Action] int NOT NULL,
    [CustomData] nvarchar
);
CREATE INDEX [IX_AuditLogId_AuditLogEntities] ON [AuditLogEntities] ([AuditLogId]);
CREATE INDEX [IX_EntityNameAndId_AuditLogEntities] ON [AuditLogEntities] ([EntityId], [EntityName]);
CREATE TABLE [AuditLogs] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [UserId] integer,
    [ServiceName] nvarchar,
    [MethodName] nvarchar,
    [Parameters] nvarchar,
    [ExecutionTime] datetime NOT NULL,
    [ExecutionDuration] int NOT NULL,
    [ClientIpAddress] nvarchar,
    [ClientName] nvarchar,
    [BrowserInfo] nvarchar,
    [Exception] nvarchar,
    [ImpersonatorUserId] integer,
    [ImpersonatorTenantId] int,
    [CustomData] nvarchar,
    [Component] int,
    [Action] int,
    [DisplayName] nvarchar,
    [EntityId] integer,
    [Version] int,
    [Discriminator] nvarchar NOT NULL
);
CREATE TABLE [BackgroundJobs] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [JobType] nvarchar NOT NULL,
    [JobArgs] nvarchar NOT NULL,
    [TryCount] smallint NOT NULL,
    [NextTryTime] datetime NOT NULL,
    [LastTryTime] datetime,
    [IsAbandoned] bit NOT NULL,
    [Priority] tinyint NOT NULL,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE TABLE [Editions] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] nvarchar NOT NULL,
    [DisplayName] nvarchar NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE TABLE [Environments] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] nvarchar NOT NULL,
    [Description] nvarchar,
    [Type] int NOT NULL,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE UNIQUE INDEX [IX_Name_Environments] ON [Environments] ([Name], [TenantId], [OrganizationUnitId]) WHERE [DeletionTime] IS NULL;
CREATE TABLE [Features] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [Name] nvarchar NOT NULL,
    [Value] nvarchar NOT NULL,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer,
    [EditionId] int,
    [Discriminator] nvarchar NOT NULL
);
CREATE INDEX [IX_EditionId_Features] ON [Features] ([EditionId]);
CREATE TABLE [Jobs] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Key] uniqueidentifier NOT NULL,
    [StartTime] datetime,
    [EndTime] datetime,
    [State] int NOT NULL,
    [Info] nvarchar,
    [BatchExecutionKey] uniqueidentifier,
    [RobotId] integer NOT NULL,
    [ReleaseId] integer NOT NULL,
    [StartingScheduleId] integer,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE UNIQUE INDEX [IX_Key_Jobs] ON [Jobs] ([Key]);
CREATE INDEX [IX_RobotId_Jobs] ON [Jobs] ([RobotId]);
CREATE INDEX [IX_ReleaseId_Jobs] ON [Jobs] ([ReleaseId]);
CREATE INDEX [IX_StartingScheduleId_Jobs] ON [Jobs] ([StartingScheduleId]);
CREATE TABLE [Languages] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [Name] nvarchar NOT NULL,
    [DisplayName] nvarchar NOT NULL,
    [Icon] nvarchar,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE TABLE [LanguageTexts] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [LanguageName] nvarchar NOT NULL,
    [Source] nvarchar NOT NULL,
    [Key] nvarchar NOT NULL,
    [Value] nvarchar NOT NULL,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE TABLE [Licenses] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [EncryptedLicenseInfo] nvarchar NOT NULL,
    [TenantId] int,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE TABLE [Logs] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Level] int NOT NULL,
    [WindowsIdentity] nvarchar,
    [ProcessName] nvarchar,
    [TimeStamp] datetime NOT NULL,
    [Message] nvarchar,
    [JobKey] uniqueidentifier,
    [RawMessage] nvarchar,
    [RobotName] nvarchar,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL
);
CREATE TABLE [Notifications] (
    [Id] uniqueidentifier NOT NULL,
    [NotificationName] nvarchar NOT NULL,
    [Data] nvarchar,
    [DataTypeName] nvarchar,
    [EntityTypeName] nvarchar,
    [EntityTypeAssemblyQualifiedName] nvarchar,
    [EntityId] nvarchar,
    [Severity] tinyint NOT NULL,
    [UserIds] nvarchar,
    [ExcludedUserIds] nvarchar,
    [TenantIds] nvarchar,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer,
    PRIMARY KEY ([Id])
);
CREATE INDEX [IX_CreationTime_Notifications] ON [Notifications] ([CreationTime]);
CREATE TABLE [NotificationSubscriptions] (
    [Id] uniqueidentifier NOT NULL,
    [TenantId] int,
    [UserId] integer NOT NULL,
    [NotificationName] nvarchar,
    [EntityTypeName] nvarchar,
    [EntityTypeAssemblyQualifiedName] nvarchar,
    [EntityId] nvarchar,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer,
    PRIMARY KEY ([Id])
);
CREATE TABLE [OrganizationUnits] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [ParentId] integer,
    [Code] nvarchar NOT NULL,
    [DisplayName] nvarchar NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE UNIQUE INDEX [IX_OrganizationUnitDisplayName_OrganizationUnits] ON [OrganizationUnits] ([DisplayName], [TenantId]) WHERE [DeletionTime] IS NULL;
CREATE INDEX [IX_ParentId_OrganizationUnits] ON [OrganizationUnits] ([ParentId]);
CREATE TABLE [Permissions] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [Name] nvarchar NOT NULL,
    [IsGranted] bit NOT NULL,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer,
    [RoleId] int,
    [UserId] integer,
    [Discriminator] nvarchar NOT NULL
);
CREATE INDEX [IX_RoleId_Permissions] ON [Permissions] ([RoleId]);
CREATE INDEX [IX_UserId_Permissions] ON [Permissions] ([UserId]);
CREATE TABLE [ProcessSchedules] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Enabled] bit NOT NULL,
    [Name] nvarchar NOT NULL,
    [ReleaseId] integer NOT NULL,
    [StartProcessCron] nvarchar,
    [StartProcessCronDetails] nvarchar,
    [StartProcessNextOccurrence] datetime,
    [StartStrategy] int NOT NULL,
    [StopProcessExpression] nvarchar,
    [StopStrategy] int,
    [ExternalJobKey] nvarchar,
    [TimeZoneId] nvarchar,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_ReleaseId_ProcessSchedules] ON [ProcessSchedules] ([ReleaseId]);
CREATE TABLE [ProcessSchedulesXRobots] (
    [ProcessScheduleId] integer NOT NULL,
    [RobotId] integer NOT NULL,
    PRIMARY KEY ([ProcessScheduleId], [RobotId])
);
CREATE INDEX [IX_ProcessScheduleId_ProcessSchedulesXRobots] ON [ProcessSchedulesXRobots] ([ProcessScheduleId]);
CREATE INDEX [IX_RobotId_ProcessSchedulesXRobots] ON [ProcessSchedulesXRobots] ([RobotId]);
CREATE TABLE [QueueDefinitions] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] nvarchar NOT NULL,
    [Description] nvarchar,
    [MaxNumberOfRetries] int NOT NULL,
    [AcceptAutomaticallyRetry] bit NOT NULL,
    [EnforceUniqueReference] bit NOT NULL,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE UNIQUE INDEX [IX_QueueDefinition_QueueDefinitions] ON [QueueDefinitions] ([Name], [TenantId], [OrganizationUnitId]) WHERE [DeletionTime] IS NULL;
CREATE TABLE [QueueItemComments] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [QueueItemId] integer NOT NULL,
    [Text] nvarchar,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_CreatorUserId_QueueItemComments] ON [QueueItemComments] ([CreatorUserId]);
CREATE TABLE [QueueItemEvents] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [QueueItemId] integer NOT NULL,
    [Timestamp] datetime NOT NULL,
    [Action] nvarchar,
    [Data] nvarchar,
    [Status] int NOT NULL,
    [ReviewStatus] int NOT NULL,
    [UserId] integer,
    [ReviewerUserId] integer,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_UserId_QueueItemEvents] ON [QueueItemEvents] ([UserId]);
CREATE INDEX [IX_ReviewerUserId_QueueItemEvents] ON [QueueItemEvents] ([ReviewerUserId]);
CREATE TABLE [QueueItems] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [QueueDefinitionId] integer NOT NULL,
    [Status] int NOT NULL,
    [ReviewStatus] int NOT NULL,
    [ReviewerUserId] integer,
    [Key] uniqueidentifier NOT NULL,
    [Reference] nvarchar,
    [ProcessingExceptionType] int,
    [ProcessingExceptionReason] nvarchar,
    [ProcessingExceptionDetails] nvarchar,
    [ProcessingExceptionAssociatedImageFilePath] nvarchar,
    [ProcessingExceptionCreationTime] datetime,
    [DueDate] datetime,
    [HasDueDate] bit NOT NULL,
    [Priority] int NOT NULL,
    [DeferDate] datetime,
    [StartProcessing] datetime,
    [EndProcessing] datetime,
    [SecondsInPreviousAttempts] int NOT NULL,
    [AncestorId] integer,
    [RetryNumber] int NOT NULL,
    [SpecificData] nvarchar,
    [Output] nvarchar,
    [Progress] nvarchar,
    [RobotId] integer,
    [CreatorJobId] integer,
    [RowVersion] blob,
    [ExecutorJobId] integer,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_QueueDefinitionId_QueueItems] ON [QueueItems] ([QueueDefinitionId]);
-- SQL Server gives every row its row version; an item inserted without one (a retry) gets one here.
CREATE TRIGGER [TR_QueueItems_RowVersion] AFTER INSERT ON [QueueItems] WHEN NEW.[RowVersion] IS NULL
BEGIN UPDATE [QueueItems] SET [RowVersion] = randomblob(16) WHERE [Id] = NEW.[Id]; END;
CREATE INDEX [IX_ReviewerUserId_QueueItems] ON [QueueItems] ([ReviewerUserId]);
CREATE INDEX [IX_RobotId_QueueItems] ON [QueueItems] ([RobotId]);
CREATE TABLE [QueueProcessingRecords] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [QueueDefinitionId] integer NOT NULL,
    [ProcessingTime] datetime NOT NULL,
    [ReportType] int NOT NULL,
    [NumberOfRemainingTransactions] int NOT NULL,
    [NumberOfInProgressTransactions] int NOT NULL,
    [NumberOfApplicationExceptions] int NOT NULL,
    [NumberOfBusinessExceptions] int NOT NULL,
    [NumberOfSuccessfulTransactions] int NOT NULL,
    [NumberOfRetriedItems] int NOT NULL,
    [TotalNumberOfTransactions] int NOT NULL DEFAULT 0,
    [ApplicationExceptionsProcessingTime] decimal NOT NULL,
    [BusinessExceptionsProcessingTime] decimal NOT NULL,
    [SuccessfulTransactionsProcessingTime] decimal NOT NULL,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE TABLE [Releases] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Key] nvarchar,
    [ProcessKey] nvarchar NOT NULL,
    [Name] nvarchar,
    [Description] nvarchar,
    [EnvironmentId] integer NOT NULL,
    [IsProcessDeleted] bit NOT NULL,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_EnvironmentId_Releases] ON [Releases] ([EnvironmentId]);
CREATE TABLE [ReleaseVersions] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [ReleaseId] integer,
    [VersionNumber] nvarchar NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_ReleaseId_ReleaseVersions] ON [ReleaseVersions] ([ReleaseId]);
CREATE TABLE [RobotCredentials] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [RobotId] integer NOT NULL,
    [Password] nvarchar
);
CREATE TABLE [RobotLicenseLogs] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [RobotId] integer NOT NULL,
    [StartDate] datetime NOT NULL,
    [EndDate] datetime,
    [TenantId] int NOT NULL
);
CREATE TABLE [RobotLicenses] (
    [RobotId] integer PRIMARY KEY NOT NULL,
    [Timestamp] datetime NOT NULL,
    [TenantId] int NOT NULL
);
CREATE TABLE [Robots] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Key] nvarchar NOT NULL,
    [LicenseKey] nvarchar,
    [Name] nvarchar NOT NULL,
    [MachineName] nvarchar,
    [UserName] nvarchar,
    [Description] nvarchar,
    [Type] int NOT NULL,
    [ExecutionSettingsData] nvarchar,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE UNIQUE INDEX [IX_Key_Robots] ON [Robots] ([Key]);
CREATE UNIQUE INDEX [IX_Name_Robots] ON [Robots] ([Name], [TenantId], [OrganizationUnitId]) WHERE [DeletionTime] IS NULL;
CREATE TABLE [RobotsXEnvironments] (
    [EnvironmentId] integer NOT NULL,
    [RobotId] integer NOT NULL,
    PRIMARY KEY ([EnvironmentId], [RobotId])
);
CREATE INDEX [IX_EnvironmentId_RobotsXEnvironments] ON [RobotsXEnvironments] ([EnvironmentId]);
CREATE INDEX [IX_RobotId_RobotsXEnvironments] ON [RobotsXEnvironments] ([RobotId]);
CREATE TABLE [Roles] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [Name] nvarchar NOT NULL,
    [DisplayName] nvarchar NOT NULL,
    [IsStatic] bit NOT NULL,
    [IsDefault] bit NOT NULL,
    [Groups] nvarchar,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_DeleterUserId_Roles] ON [Roles] ([DeleterUserId]);
CREATE INDEX [IX_LastModifierUserId_Roles] ON [Roles] ([LastModifierUserId]);
CREATE INDEX [IX_CreatorUserId_Roles] ON [Roles] ([CreatorUserId]);
CREATE TABLE [Sessions] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [RobotId] integer NOT NULL,
    [State] int NOT NULL,
    [JobId] integer,
    [ReportingTime] datetime NOT NULL,
    [Info] nvarchar,
    [IsUnresponsive] bit NOT NULL,
    [TenantId] int NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE UNIQUE INDEX [IX_RobotId_Sessions] ON [Sessions] ([RobotId]);
CREATE INDEX [IX_JobId_Sessions] ON [Sessions] ([JobId]);
CREATE TABLE [Settings] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [UserId] integer,
    [Name] nvarchar NOT NULL,
    [Value] nvarchar,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_UserId_Settings] ON [Settings] ([UserId]);
CREATE TABLE [TenantNotifications] (
    [Id] uniqueidentifier NOT NULL,
    [TenantId] int,
    [NotificationName] nvarchar NOT NULL,
    [Data] nvarchar,
    [DataTypeName] nvarchar,
    [EntityTypeName] nvarchar,
    [EntityTypeAssemblyQualifiedName] nvarchar,
    [EntityId] nvarchar,
    [Severity] tinyint NOT NULL,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer,
    PRIMARY KEY ([Id])
);
CREATE TABLE [Tenants] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [EditionId] int,
    [TenancyName] nvarchar NOT NULL,
    [Name] nvarchar NOT NULL,
    [ConnectionString] nvarchar,
    [IsActive] bit NOT NULL,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_EditionId_Tenants] ON [Tenants] ([EditionId]);
CREATE UNIQUE INDEX [IX_UniqueTenancyName_Tenants] ON [Tenants] ([TenancyName]) WHERE [DeletionTime] IS NULL;
CREATE INDEX [IX_DeleterUserId_Tenants] ON [Tenants] ([DeleterUserId]);
CREATE INDEX [IX_LastModifierUserId_Tenants] ON [Tenants] ([LastModifierUserId]);
CREATE INDEX [IX_CreatorUserId_Tenants] ON [Tenants] ([CreatorUserId]);
CREATE TABLE [UserAccounts] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [UserId] integer NOT NULL,
    [UserLinkId] integer,
    [UserName] nvarchar,
    [EmailAddress] nvarchar,
    [LastLoginTime] datetime,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE TABLE [UserClaims] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [UserId] integer NOT NULL,
    [ClaimType] nvarchar,
    [ClaimValue] nvarchar,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_UserId_UserClaims] ON [UserClaims] ([UserId]);
CREATE TABLE [UserLoginAttempts] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [TenancyName] nvarchar,
    [UserId] integer,
    [UserNameOrEmailAddress] nvarchar,
    [ClientIpAddress] nvarchar,
    [ClientName] nvarchar,
    [BrowserInfo] nvarchar,
    [Result] tinyint NOT NULL,
    [CreationTime] datetime NOT NULL
);
CREATE TABLE [UserLogins] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [UserId] integer NOT NULL,
    [LoginProvider] nvarchar NOT NULL,
    [ProviderKey] nvarchar NOT NULL
);
CREATE INDEX [IX_UserId_UserLogins] ON [UserLogins] ([UserId]);
CREATE TABLE [UserNotifications] (
    [Id] uniqueidentifier NOT NULL,
    [TenantId] int,
    [UserId] integer NOT NULL,
    [TenantNotificationId] uniqueidentifier NOT NULL,
    [State] int NOT NULL,
    [CreationTime] datetime NOT NULL,
    PRIMARY KEY ([Id])
);
CREATE TABLE [UserOrganizationUnits] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [UserId] integer NOT NULL,
    [OrganizationUnitId] integer NOT NULL,
    [IsDeleted] bit NOT NULL,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE TABLE [UserRoles] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [TenantId] int,
    [UserId] integer NOT NULL,
    [RoleId] int NOT NULL,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_UserId_UserRoles] ON [UserRoles] ([UserId]);
CREATE TABLE [Users] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [LastPasswordChangeDate] datetime NOT NULL,
    [Type] int NOT NULL DEFAULT 0,
    [AuthenticationSource] nvarchar,
    [UserName] nvarchar NOT NULL,
    [TenantId] int,
    [EmailAddress] nvarchar NOT NULL,
    [Name] nvarchar NOT NULL,
    [Surname] nvarchar NOT NULL,
    [Password] nvarchar NOT NULL,
    [EmailConfirmationCode] nvarchar,
    [PasswordResetCode] nvarchar,
    [LockoutEndDateUtc] datetime,
    [AccessFailedCount] int NOT NULL,
    [IsLockoutEnabled] bit NOT NULL,
    [PhoneNumber] nvarchar,
    [IsPhoneNumberConfirmed] bit NOT NULL,
    [SecurityStamp] nvarchar,
    [IsTwoFactorEnabled] bit NOT NULL,
    [IsEmailConfirmed] bit NOT NULL,
    [IsActive] bit NOT NULL,
    [LastLoginTime] datetime,
    [IsDeleted] bit NOT NULL,
    [DeleterUserId] integer,
    [DeletionTime] datetime,
    [LastModificationTime] datetime,
    [LastModifierUserId] integer,
    [CreationTime] datetime NOT NULL,
    [CreatorUserId] integer
);
CREATE INDEX [IX_DeleterUserId_Users] ON [Users] ([DeleterUserId]);
CREATE INDEX [IX_LastModifierUserId_Users] ON [Users] ([LastModifierUserId]);
CREATE INDEX [IX_CreatorUserId_Users] ON [Users] ([CreatorUserId]);

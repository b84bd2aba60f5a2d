// Stand-in for ASP.NET Boilerplate module zero (Abp.Zero / Abp.Zero.Common): the entities the
// Zero DbContext maps: users and their logins, roles, claims, login attempts and organization
// units; roles; tenants; editions and features; permissions; settings; languages; organization
// units; audit logs; background jobs.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Application.Editions;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Timing;
using Abp.Extensions;
using Microsoft.AspNet.Identity;

namespace Abp.Authorization.Users
{
    [Table("AbpUsers")]
    public abstract class AbpUserBase : FullAuditedEntity<long>, IMayHaveTenant, IPassivable
    {
        public const int MaxUserNameLength = 32;
        public const int MaxEmailAddressLength = 256;
        public const int MaxNameLength = 32;
        public const int MaxSurnameLength = 32;
        public const int MaxAuthenticationSourceLength = 64;
        public const string AdminUserName = "admin";
        public const int MaxPasswordLength = 128;
        public const int MaxPlainPasswordLength = 32;
        public const int MaxEmailConfirmationCodeLength = 328;
        public const int MaxPasswordResetCodeLength = 328;
        public const int MaxPhoneNumberLength = 32;
        public const int MaxSecurityStampLength = 128;

        [MaxLength(MaxAuthenticationSourceLength)] public virtual string AuthenticationSource { get; set; }
        [Required, StringLength(MaxUserNameLength)] public virtual string UserName { get; set; }
        public virtual int? TenantId { get; set; }
        [Required, StringLength(MaxEmailAddressLength)] public virtual string EmailAddress { get; set; }
        [Required, StringLength(MaxNameLength)] public virtual string Name { get; set; }
        [Required, StringLength(MaxSurnameLength)] public virtual string Surname { get; set; }
        [NotMapped] public virtual string FullName => Name + " " + Surname;
        [Required, StringLength(MaxPasswordLength)] public virtual string Password { get; set; }
        [StringLength(MaxEmailConfirmationCodeLength)] public virtual string EmailConfirmationCode { get; set; }
        [StringLength(MaxPasswordResetCodeLength)] public virtual string PasswordResetCode { get; set; }
        public virtual DateTime? LockoutEndDateUtc { get; set; }
        public virtual int AccessFailedCount { get; set; }
        public virtual bool IsLockoutEnabled { get; set; }
        [StringLength(MaxPhoneNumberLength)] public virtual string PhoneNumber { get; set; }
        public virtual bool IsPhoneNumberConfirmed { get; set; }
        [StringLength(MaxSecurityStampLength)] public virtual string SecurityStamp { get; set; }
        public virtual bool IsTwoFactorEnabled { get; set; }
        [ForeignKey("UserId")] public virtual ICollection<UserLogin> Logins { get; set; }
        [ForeignKey("UserId")] public virtual ICollection<UserRole> Roles { get; set; }
        [ForeignKey("UserId")] public virtual ICollection<UserClaim> Claims { get; set; }
        [ForeignKey("UserId")] public virtual ICollection<UserPermissionSetting> Permissions { get; set; }
        [ForeignKey("UserId")] public virtual ICollection<Setting> Settings { get; set; }
        public virtual bool IsEmailConfirmed { get; set; }
        public virtual bool IsActive { get; set; }
        public virtual DateTime? LastLoginTime { get; set; }

        protected AbpUserBase()
        {
            IsActive = true;
            IsLockoutEnabled = true;
            SecurityStamp = SequentialGuidGenerator.Instance.Create().ToString();
        }

        public virtual void SetNewPasswordResetCode() => PasswordResetCode = Guid.NewGuid().ToString("N").Truncate(MaxPasswordResetCodeLength);
        public virtual void SetNewEmailConfirmationCode() => EmailConfirmationCode = Guid.NewGuid().ToString("N").Truncate(MaxEmailConfirmationCodeLength);
        public virtual UserIdentifier ToUserIdentifier() => new UserIdentifier(TenantId, Id);
        public override string ToString() => $"[User {Id}] {UserName}";
    }

    public abstract class AbpUser<TUser> : AbpUserBase, IUser<long>, IFullAudited<TUser> where TUser : AbpUser<TUser>
    {
        [ForeignKey("DeleterUserId")] public virtual TUser DeleterUser { get; set; }
        [ForeignKey("LastModifierUserId")] public virtual TUser LastModifierUser { get; set; }
        [ForeignKey("CreatorUserId")] public virtual TUser CreatorUser { get; set; }
    }

    [Table("AbpUserLogins")]
    public class UserLogin : Entity<long>, IMayHaveTenant
    {
        public const int MaxLoginProviderLength = 128;
        public const int MaxProviderKeyLength = 256;
        public virtual int? TenantId { get; set; }
        public virtual long UserId { get; set; }
        [Required, StringLength(MaxLoginProviderLength)] public virtual string LoginProvider { get; set; }
        [Required, StringLength(MaxProviderKeyLength)] public virtual string ProviderKey { get; set; }
        public UserLogin() { }
        public UserLogin(int? tenantId, long userId, string loginProvider, string providerKey) { TenantId = tenantId; UserId = userId; LoginProvider = loginProvider; ProviderKey = providerKey; }
    }

    [Table("AbpUserRoles")]
    public class UserRole : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }
        public virtual long UserId { get; set; }
        public virtual int RoleId { get; set; }
        public UserRole() { }
        public UserRole(int? tenantId, long userId, int roleId) { TenantId = tenantId; UserId = userId; RoleId = roleId; }
    }

    [Table("AbpUserClaims")]
    public class UserClaim : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }
        public virtual long UserId { get; set; }
        public virtual string ClaimType { get; set; }
        public virtual string ClaimValue { get; set; }
    }

    public enum AbpLoginResultType : byte
    {
        Success = 1,
        InvalidUserNameOrEmailAddress,
        InvalidPassword,
        UserIsNotActive,
        InvalidTenancyName,
        TenantIsNotActive,
        UserEmailIsNotConfirmed,
        UnknownExternalLogin,
        LockedOut,
        UserPhoneNumberIsNotConfirmed
    }

    [Table("AbpUserLoginAttempts")]
    public class UserLoginAttempt : Entity<long>, IHasCreationTime, IMayHaveTenant
    {
        public const int MaxTenancyNameLength = 64;
        public const int MaxUserNameOrEmailAddressLength = 255;
        public const int MaxClientIpAddressLength = 64;
        public const int MaxClientNameLength = 128;
        public const int MaxBrowserInfoLength = 512;

        public virtual int? TenantId { get; set; }
        [MaxLength(MaxTenancyNameLength)] public virtual string TenancyName { get; set; }
        public virtual long? UserId { get; set; }
        [MaxLength(MaxUserNameOrEmailAddressLength)] public virtual string UserNameOrEmailAddress { get; set; }
        [MaxLength(MaxClientIpAddressLength)] public virtual string ClientIpAddress { get; set; }
        [MaxLength(MaxClientNameLength)] public virtual string ClientName { get; set; }
        [MaxLength(MaxBrowserInfoLength)] public virtual string BrowserInfo { get; set; }
        public virtual AbpLoginResultType Result { get; set; }
        public virtual DateTime CreationTime { get; set; }
        public UserLoginAttempt() { CreationTime = Clock.Now; }
    }

    [Table("AbpUserOrganizationUnits")]
    public class UserOrganizationUnit : CreationAuditedEntity<long>, IMayHaveTenant, ISoftDelete
    {
        public virtual int? TenantId { get; set; }
        public virtual long UserId { get; set; }
        public virtual long OrganizationUnitId { get; set; }
        public virtual bool IsDeleted { get; set; }
        public UserOrganizationUnit() { }
        public UserOrganizationUnit(int? tenantId, long userId, long organizationUnitId) { TenantId = tenantId; UserId = userId; OrganizationUnitId = organizationUnitId; }
    }

    [Table("AbpUserAccounts")]
    public class UserAccount : FullAuditedEntity<long>
    {
        public virtual int? TenantId { get; set; }
        public virtual long UserId { get; set; }
        public virtual long? UserLinkId { get; set; }
        public virtual string UserName { get; set; }
        public virtual string EmailAddress { get; set; }
        public virtual DateTime? LastLoginTime { get; set; }
    }

    public class UserPermissionSetting : PermissionSetting
    {
        public virtual long UserId { get; set; }
    }
}

namespace Abp.Authorization
{
    [Table("AbpPermissions")]
    public abstract class PermissionSetting : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public const int MaxNameLength = 128;
        public virtual int? TenantId { get; set; }
        [Required, MaxLength(MaxNameLength)] public virtual string Name { get; set; }
        public virtual bool IsGranted { get; set; }
        protected PermissionSetting() { IsGranted = true; }
    }
}

namespace Abp.Authorization.Roles
{
    public class RolePermissionSetting : PermissionSetting
    {
        public virtual int RoleId { get; set; }
    }

    [Table("AbpRoles")]
    public abstract class AbpRoleBase : FullAuditedEntity<int>, IMayHaveTenant
    {
        public const int MaxDisplayNameLength = 64;
        public const int MaxNameLength = 32;
        public virtual int? TenantId { get; set; }
        [Required, StringLength(MaxNameLength)] public virtual string Name { get; set; }
        [Required, StringLength(MaxDisplayNameLength)] public virtual string DisplayName { get; set; }
        public virtual bool IsStatic { get; set; }
        public virtual bool IsDefault { get; set; }
        [ForeignKey("RoleId")] public virtual ICollection<RolePermissionSetting> Permissions { get; set; }

        protected AbpRoleBase() { Name = Guid.NewGuid().ToString("N"); }
        protected AbpRoleBase(int? tenantId, string displayName) : this() { TenantId = tenantId; DisplayName = displayName; }
        protected AbpRoleBase(int? tenantId, string name, string displayName) : this(tenantId, displayName) { Name = name; }
        public override string ToString() => $"[Role {Id}, Name={Name}]";
    }

    public abstract class AbpRole<TUser> : AbpRoleBase, IRole<int>, IFullAudited<TUser> where TUser : AbpUser<TUser>
    {
        [ForeignKey("DeleterUserId")] public virtual TUser DeleterUser { get; set; }
        [ForeignKey("LastModifierUserId")] public virtual TUser LastModifierUser { get; set; }
        [ForeignKey("CreatorUserId")] public virtual TUser CreatorUser { get; set; }
        protected AbpRole() { }
        protected AbpRole(int? tenantId, string displayName) : base(tenantId, displayName) { }
        protected AbpRole(int? tenantId, string name, string displayName) : base(tenantId, name, displayName) { }
    }
}

namespace Abp.MultiTenancy
{
    [Table("AbpTenants")]
    public abstract class AbpTenantBase : FullAuditedEntity<int>, IPassivable
    {
        public const int MaxTenancyNameLength = 64;
        public const int MaxConnectionStringLength = 1024;
        public const string DefaultTenantName = "Default";
        public const string TenancyNameRegex = "^[a-zA-Z][a-zA-Z0-9_-]{1,}$";
        public const int MaxNameLength = 128;

        [Required, StringLength(MaxTenancyNameLength)] public virtual string TenancyName { get; set; }
        [Required, StringLength(MaxNameLength)] public virtual string Name { get; set; }
        [StringLength(MaxConnectionStringLength)] public virtual string ConnectionString { get; set; }
        public virtual bool IsActive { get; set; } = true;
    }

    public abstract class AbpTenant<TUser> : AbpTenantBase, IFullAudited<TUser> where TUser : AbpUser<TUser>
    {
        public virtual Edition Edition { get; set; }
        public virtual int? EditionId { get; set; }
        [ForeignKey("DeleterUserId")] public virtual TUser DeleterUser { get; set; }
        [ForeignKey("LastModifierUserId")] public virtual TUser LastModifierUser { get; set; }
        [ForeignKey("CreatorUserId")] public virtual TUser CreatorUser { get; set; }
        protected AbpTenant() { }
        protected AbpTenant(string tenancyName, string name) { TenancyName = tenancyName; Name = name; }
    }
}

namespace Abp.Application.Editions
{
    [Table("AbpEditions")]
    public class Edition : FullAuditedEntity
    {
        public const int MaxNameLength = 32;
        public const int MaxDisplayNameLength = 64;
        [Required, StringLength(MaxNameLength)] public virtual string Name { get; set; }
        [Required, StringLength(MaxDisplayNameLength)] public virtual string DisplayName { get; set; }
        public Edition() { Name = Guid.NewGuid().ToString("N"); }
        public Edition(string displayName) : this() { DisplayName = displayName; }
    }
}

namespace Abp.Application.Features
{
    [Table("AbpFeatures")]
    public abstract class FeatureSetting : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }
        [Required, MaxLength(128)] public virtual string Name { get; set; }
        [Required, MaxLength(2000)] public virtual string Value { get; set; }
    }

    public class EditionFeatureSetting : FeatureSetting
    {
        public virtual Edition Edition { get; set; }
        public virtual int EditionId { get; set; }
    }

    public class TenantFeatureSetting : FeatureSetting { }
}

namespace Abp.Configuration
{
    [Table("AbpSettings")]
    public class Setting : AuditedEntity<long>, IMayHaveTenant
    {
        public const int MaxNameLength = 256;
        public const int MaxValueLength = 2000;
        public virtual int? TenantId { get; set; }
        public virtual long? UserId { get; set; }
        [Required, MaxLength(MaxNameLength)] public virtual string Name { get; set; }
        [MaxLength(MaxValueLength)] public virtual string Value { get; set; }
        public Setting() { }
        public Setting(int? tenantId, long? userId, string name, string value) { TenantId = tenantId; UserId = userId; Name = name; Value = value; }
    }

    public static class SettingExtensions
    {
        public static SettingInfo ToSettingInfo(this Setting setting)
            => setting == null ? null : new SettingInfo(setting.TenantId, setting.UserId, setting.Name, setting.Value);
    }
}

namespace Abp.Localization
{
    [Table("AbpLanguages")]
    public class ApplicationLanguage : FullAuditedEntity, IMayHaveTenant
    {
        public const int MaxNameLength = 10;
        public const int MaxDisplayNameLength = 64;
        public const int MaxIconLength = 128;
        public virtual int? TenantId { get; set; }
        [Required, StringLength(MaxNameLength)] public virtual string Name { get; set; }
        [Required, StringLength(MaxDisplayNameLength)] public virtual string DisplayName { get; set; }
        [StringLength(MaxIconLength)] public virtual string Icon { get; set; }
        public ApplicationLanguage() { }
        public ApplicationLanguage(int? tenantId, string name, string displayName, string icon = null) { TenantId = tenantId; Name = name; DisplayName = displayName; Icon = icon; }
        public virtual LanguageInfo ToLanguageInfo() => new LanguageInfo(Name, DisplayName, Icon);
    }

    [Table("AbpLanguageTexts")]
    public class ApplicationLanguageText : AuditedEntity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }
        [Required, StringLength(10)] public virtual string LanguageName { get; set; }
        [Required, StringLength(128)] public virtual string Source { get; set; }
        [Required, StringLength(256)] public virtual string Key { get; set; }
        [Required(AllowEmptyStrings = true), StringLength(67108864)] public virtual string Value { get; set; }
    }
}

namespace Abp.Organizations
{
    [Table("AbpOrganizationUnits")]
    public class OrganizationUnit : FullAuditedEntity<long>, IMayHaveTenant
    {
        public const int MaxDisplayNameLength = 128;
        public const int MaxDepth = 16;
        public const int CodeUnitLength = 5;
        public const int MaxCodeLength = MaxDepth * (CodeUnitLength + 1) - 1;

        public virtual int? TenantId { get; set; }
        [ForeignKey("ParentId")] public virtual OrganizationUnit Parent { get; set; }
        public virtual long? ParentId { get; set; }
        [Required, StringLength(MaxCodeLength)] public virtual string Code { get; set; }
        [Required, StringLength(MaxDisplayNameLength)] public virtual string DisplayName { get; set; }
        public virtual ICollection<OrganizationUnit> Children { get; set; }

        public OrganizationUnit() { }
        public OrganizationUnit(int? tenantId, string displayName, long? parentId = null) { TenantId = tenantId; DisplayName = displayName; ParentId = parentId; }

        public static string CreateCode(params int[] numbers)
            => numbers == null || numbers.Length == 0 ? null : string.Join(".", Array.ConvertAll(numbers, n => n.ToString(new string('0', CodeUnitLength))));

        /// <summary>
        /// ABP throws ArgumentNullException when childCode is null or empty. This stub has no such
        /// check, so AppendCode("00001", null) gives "00001." and AppendCode(null, null) gives
        /// null.
        /// </summary>
        public static string AppendCode(string parentCode, string childCode)
            => string.IsNullOrEmpty(parentCode) ? childCode : parentCode + "." + childCode;

        /// <summary>
        /// ABP throws ArgumentNullException for a null or empty code. Here a null code with a
        /// non-empty parentCode fails with NullReferenceException at code.Length, and an empty code
        /// with an empty parentCode just returns "".
        /// </summary>
        public static string GetRelativeCode(string code, string parentCode)
            => string.IsNullOrEmpty(parentCode) ? code : (code.Length == parentCode.Length ? null : code.Substring(parentCode.Length + 1));

        /// <summary>
        /// ABP rejects a null or empty code with ArgumentNullException. In this stub, "" reaches
        /// Convert.ToInt32("") and throws FormatException, while null throws NullReferenceException
        /// from Split.
        /// </summary>
        public static string CalculateNextCode(string code)
        {
            var parentCode = GetParentCode(code);
            var lastUnitCode = GetLastUnitCode(code);
            return AppendCode(parentCode, CreateCode(Convert.ToInt32(lastUnitCode) + 1));
        }

        /// <summary>
        /// ABP throws ArgumentNullException for a null or empty code. This stub returns "" for ""
        /// because Split gives a single empty unit.
        /// </summary>
        public static string GetLastUnitCode(string code)
        {
            var splittedCode = code.Split('.');
            return splittedCode[splittedCode.Length - 1];
        }

        /// <summary>
        /// ABP throws ArgumentNullException for a null or empty code. This stub returns null for ""
        /// as if it were a root code.
        /// </summary>
        public static string GetParentCode(string code)
        {
            var splittedCode = code.Split('.');
            return splittedCode.Length == 1 ? null : string.Join(".", splittedCode, 0, splittedCode.Length - 1);
        }
    }
}

namespace Abp.Auditing
{
    [Table("AbpAuditLogs")]
    public class AuditLog : Entity<long>, IMayHaveTenant
    {
        public const int MaxServiceNameLength = 256;
        public const int MaxMethodNameLength = 256;
        public const int MaxParametersLength = 1024;
        public const int MaxClientIpAddressLength = 64;
        public const int MaxClientNameLength = 128;
        public const int MaxBrowserInfoLength = 256;
        public const int MaxExceptionLength = 2000;
        public const int MaxCustomDataLength = 2000;

        public virtual int? TenantId { get; set; }
        public virtual long? UserId { get; set; }
        [MaxLength(MaxServiceNameLength)] public virtual string ServiceName { get; set; }
        [MaxLength(MaxMethodNameLength)] public virtual string MethodName { get; set; }
        [MaxLength(MaxParametersLength)] public virtual string Parameters { get; set; }
        public virtual DateTime ExecutionTime { get; set; }
        public virtual int ExecutionDuration { get; set; }
        [MaxLength(MaxClientIpAddressLength)] public virtual string ClientIpAddress { get; set; }
        [MaxLength(MaxClientNameLength)] public virtual string ClientName { get; set; }
        [MaxLength(MaxBrowserInfoLength)] public virtual string BrowserInfo { get; set; }
        [MaxLength(MaxExceptionLength)] public virtual string Exception { get; set; }
        public virtual long? ImpersonatorUserId { get; set; }
        public virtual int? ImpersonatorTenantId { get; set; }
        [MaxLength(MaxCustomDataLength)] public virtual string CustomData { get; set; }

        public static AuditLog CreateFromAuditInfo(AuditInfo auditInfo) => new AuditLog
        {
            TenantId = auditInfo.TenantId,
            UserId = auditInfo.UserId,
            ServiceName = auditInfo.ServiceName.Truncate(MaxServiceNameLength),
            MethodName = auditInfo.MethodName.Truncate(MaxMethodNameLength),
            Parameters = auditInfo.Parameters.Truncate(MaxParametersLength),
            ExecutionTime = auditInfo.ExecutionTime,
            ExecutionDuration = auditInfo.ExecutionDuration,
            ClientIpAddress = auditInfo.ClientIpAddress.Truncate(MaxClientIpAddressLength),
            ClientName = auditInfo.ClientName.Truncate(MaxClientNameLength),
            BrowserInfo = auditInfo.BrowserInfo.Truncate(MaxBrowserInfoLength),
            Exception = auditInfo.Exception?.ToString().Truncate(MaxExceptionLength),
            ImpersonatorUserId = auditInfo.ImpersonatorUserId,
            ImpersonatorTenantId = auditInfo.ImpersonatorTenantId,
            CustomData = auditInfo.CustomData.Truncate(MaxCustomDataLength)
        };
    }
}

namespace Abp.BackgroundJobs
{
    [Table("AbpBackgroundJobs")]
    public class BackgroundJobInfo : CreationAuditedEntity<long>
    {
        [Required, MaxLength(512)] public virtual string JobType { get; set; }
        [Required, MaxLength(1024 * 1024)] public virtual string JobArgs { get; set; }
        public virtual short TryCount { get; set; }
        public virtual DateTime NextTryTime { get; set; }
        public virtual DateTime? LastTryTime { get; set; }
        public virtual bool IsAbandoned { get; set; }
        public virtual BackgroundJobPriority Priority { get; set; }
        public BackgroundJobInfo() { NextTryTime = Clock.Now; Priority = BackgroundJobPriority.Normal; }
    }
}

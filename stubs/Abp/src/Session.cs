// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Runtime.Session, Abp.Timing, Abp.MultiTenancy:
// who is calling (user, tenant) and the clock every timestamp goes through.
using System;
using System.Security.Claims;
using System.Threading;
using Abp.Dependency;
using Abp.MultiTenancy;

namespace Abp.MultiTenancy
{
    [Flags]
    public enum MultiTenancySides
    {
        Tenant = 1,
        Host = 2
    }
}

namespace Abp.Runtime.Security
{
    public static class AbpClaimTypes
    {
        public static string UserName { get; set; } = ClaimTypes.Name;
        public static string UserId { get; set; } = ClaimTypes.NameIdentifier;
        public static string Role { get; set; } = ClaimTypes.Role;
        public static string TenantId { get; set; } = "http://www.aspnetboilerplate.com/identity/claims/tenantId";
        public static string ImpersonatorUserId { get; set; } = "http://www.aspnetboilerplate.com/identity/claims/impersonatorUserId";
        public static string ImpersonatorTenantId { get; set; } = "http://www.aspnetboilerplate.com/identity/claims/impersonatorTenantId";
    }
}

namespace Abp.Runtime.Session
{
    public interface IAbpSession
    {
        long? UserId { get; }
        int? TenantId { get; }
        MultiTenancySides MultiTenancySide { get; }
        long? ImpersonatorUserId { get; }
        int? ImpersonatorTenantId { get; }
        IDisposable Use(int? tenantId, long? userId);
    }

    public class NullAbpSession : IAbpSession
    {
        public static NullAbpSession Instance { get; } = new NullAbpSession();
        public long? UserId => null;
        public int? TenantId => null;
        public MultiTenancySides MultiTenancySide => MultiTenancySides.Tenant;
        public long? ImpersonatorUserId => null;
        public int? ImpersonatorTenantId => null;
        public IDisposable Use(int? tenantId, long? userId) => NullDisposable.Instance;
    }

    /// <summary>Reads the user and tenant from the current thread principal's claims; Use overrides both for a scope.</summary>
    public class ClaimsAbpSession : IAbpSession, ISingletonDependency
    {
        private static readonly AsyncLocal<SessionOverride> Override = new AsyncLocal<SessionOverride>();
        private readonly Configuration.Startup.IMultiTenancyConfig _multiTenancy;

        public ClaimsAbpSession(Configuration.Startup.IMultiTenancyConfig multiTenancy) { _multiTenancy = multiTenancy; }

        protected virtual ClaimsPrincipal Principal => Thread.CurrentPrincipal as ClaimsPrincipal;

        public virtual long? UserId
        {
            get
            {
                if (Override.Value != null) return Override.Value.UserId;
                var claim = Principal?.FindFirst(Security.AbpClaimTypes.UserId);
                return claim != null && long.TryParse(claim.Value, out var userId) ? userId : (long?)null;
            }
        }

        public virtual int? TenantId
        {
            get
            {
                if (!_multiTenancy.IsEnabled) return 1;
                if (Override.Value != null) return Override.Value.TenantId;
                var claim = Principal?.FindFirst(Security.AbpClaimTypes.TenantId);
                return claim != null && int.TryParse(claim.Value, out var tenantId) ? tenantId : (int?)null;
            }
        }

        public virtual MultiTenancySides MultiTenancySide => _multiTenancy.IsEnabled && !TenantId.HasValue ? MultiTenancySides.Host : MultiTenancySides.Tenant;

        public virtual long? ImpersonatorUserId
        {
            get
            {
                var claim = Principal?.FindFirst(Security.AbpClaimTypes.ImpersonatorUserId);
                return claim != null && long.TryParse(claim.Value, out var id) ? id : (long?)null;
            }
        }

        public virtual int? ImpersonatorTenantId
        {
            get
            {
                var claim = Principal?.FindFirst(Security.AbpClaimTypes.ImpersonatorTenantId);
                return claim != null && int.TryParse(claim.Value, out var id) ? id : (int?)null;
            }
        }

        public IDisposable Use(int? tenantId, long? userId)
        {
            var previous = Override.Value;
            Override.Value = new SessionOverride(tenantId, userId);
            return new DisposeAction(() => Override.Value = previous);
        }

        private class SessionOverride
        {
            public int? TenantId { get; }
            public long? UserId { get; }
            public SessionOverride(int? tenantId, long? userId) { TenantId = tenantId; UserId = userId; }
        }
    }

    public static class AbpSessionExtensions
    {
        public static long GetUserId(this IAbpSession session)
            => session.UserId ?? throw new Authorization.AbpAuthorizationException("Session.UserId is null! Probably, user is not logged in.");

        public static int GetTenantId(this IAbpSession session)
            => session.TenantId ?? throw new Authorization.AbpAuthorizationException("Session.TenantId is null! Possible problems: No user logged in or current logged in user in a host user (TenantId is always null for host users).");

        public static UserIdentifier ToUserIdentifier(this IAbpSession session) => session.UserId == null ? null : new UserIdentifier(session.TenantId, session.GetUserId());
    }
}

namespace Abp.Timing
{
    public interface IClockProvider
    {
        DateTime Now { get; }
        DateTimeKind Kind { get; }
        bool SupportsMultipleTimezone { get; }
        DateTime Normalize(DateTime dateTime);
    }

    public static class ClockProviders
    {
        public static IClockProvider Unspecified { get; } = new UnspecifiedClockProvider();
        public static IClockProvider Local { get; } = new LocalClockProvider();
        public static IClockProvider Utc { get; } = new UtcClockProvider();
    }

    public class UnspecifiedClockProvider : IClockProvider
    {
        public DateTime Now => DateTime.Now;
        public DateTimeKind Kind => DateTimeKind.Unspecified;
        public bool SupportsMultipleTimezone => false;
        public DateTime Normalize(DateTime dateTime) => dateTime;
    }

    public class LocalClockProvider : IClockProvider
    {
        public DateTime Now => DateTime.Now;
        public DateTimeKind Kind => DateTimeKind.Local;
        public bool SupportsMultipleTimezone => false;
        public DateTime Normalize(DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Unspecified) return DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
            return dateTime.Kind == DateTimeKind.Utc ? dateTime.ToLocalTime() : dateTime;
        }
    }

    public class UtcClockProvider : IClockProvider
    {
        public DateTime Now => DateTime.UtcNow;
        public DateTimeKind Kind => DateTimeKind.Utc;
        public bool SupportsMultipleTimezone => true;
        public DateTime Normalize(DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Unspecified) return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            return dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
        }
    }

    public static class Clock
    {
        private static IClockProvider _provider = ClockProviders.Unspecified;

        public static IClockProvider Provider
        {
            get => _provider;
            set => _provider = value ?? throw new ArgumentNullException(nameof(value), "Can not set Clock.Provider to null!");
        }

        public static DateTime Now => Provider.Now;
        public static DateTimeKind Kind => Provider.Kind;
        public static bool SupportsMultipleTimezone => Provider.SupportsMultipleTimezone;
        public static DateTime Normalize(DateTime dateTime) => Provider.Normalize(dateTime);
    }
}

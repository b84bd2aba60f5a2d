// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Auditing, the audit configuration, the audit
// record of one call, where it is stored, and who the caller's client is.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Abp.Auditing
{
    public interface IAuditingConfiguration
    {
        bool IsEnabled { get; set; }
        bool IsEnabledForAnonymousUsers { get; set; }
        List<Type> IgnoredTypes { get; }
        bool SaveReturnValues { get; set; }
    }

    internal class AuditingConfiguration : IAuditingConfiguration
    {
        public bool IsEnabled { get; set; } = true;
        public bool IsEnabledForAnonymousUsers { get; set; }
        public List<Type> IgnoredTypes { get; } = new List<Type>();
        public bool SaveReturnValues { get; set; }
    }

    public class AuditInfo
    {
        public int? TenantId { get; set; }
        public long? UserId { get; set; }
        public long? ImpersonatorUserId { get; set; }
        public int? ImpersonatorTenantId { get; set; }
        public string ServiceName { get; set; }
        public string MethodName { get; set; }
        public string Parameters { get; set; }
        public DateTime ExecutionTime { get; set; }
        public int ExecutionDuration { get; set; }
        public string ClientIpAddress { get; set; }
        public string ClientName { get; set; }
        public string BrowserInfo { get; set; }
        public string CustomData { get; set; }
        public Exception Exception { get; set; }
        /// <summary>
        /// ABP's ToString writes "an anonymous user" when UserId is null and ends with the
        /// exception message or "succeed"; this stub prints the bare UserId, which is blank when
        /// null, and adds no outcome.
        /// </summary>
        public override string ToString() => $"AUDIT LOG: {ServiceName}.{MethodName} is executed by user {UserId} in {ExecutionDuration} ms from {ClientIpAddress} IP address.";
    }

    public interface IAuditingStore
    {
        Task SaveAsync(AuditInfo auditInfo);
    }

    public class SimpleLogAuditingStore : IAuditingStore
    {
        public static SimpleLogAuditingStore Instance { get; } = new SimpleLogAuditingStore();
        public Castle.Core.Logging.ILogger Logger { get; set; } = Castle.Core.Logging.NullLogger.Instance;
        public Task SaveAsync(AuditInfo auditInfo)
        {
            if (auditInfo.Exception == null) Logger.Info(auditInfo.ToString());
            else Logger.Warn(auditInfo.ToString(), auditInfo.Exception);
            return Task.FromResult(0);
        }
    }

    public interface IClientInfoProvider
    {
        string BrowserInfo { get; }
        string ClientIpAddress { get; }
        string ComputerName { get; }
    }

    public class NullClientInfoProvider : IClientInfoProvider
    {
        public static NullClientInfoProvider Instance { get; } = new NullClientInfoProvider();
        public string BrowserInfo => null;
        public string ClientIpAddress => null;
        public string ComputerName => null;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuditedAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public class DisableAuditingAttribute : Attribute { }
}

// Stand-in for ASP.NET Boilerplate (Abp.dll): the framework's exception types.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Abp.Logging;

namespace Abp
{
    [Serializable]
    public class AbpException : Exception
    {
        public AbpException() { }
        public AbpException(string message) : base(message) { }
        public AbpException(string message, Exception innerException) : base(message, innerException) { }
        public AbpException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class AbpInitializationException : AbpException
    {
        public AbpInitializationException(string message) : base(message) { }
        public AbpInitializationException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>Tells a user apart from others by tenant and user id.</summary>
    [Serializable]
    public class UserIdentifier
    {
        /// <summary>
        /// Unlike ABP's UserIdentifier, this stub does not implement IUserIdentifier, so it cannot
        /// be passed where an IUserIdentifier is expected.
        /// </summary>
        public int? TenantId { get; protected set; }
        public long UserId { get; protected set; }
        protected UserIdentifier() { }
        public UserIdentifier(int? tenantId, long userId) { TenantId = tenantId; UserId = userId; }

        /// <summary>
        /// This stub has no format checks, unlike ABP. There, an empty string throws
        /// ArgumentNullException and more than one '@' throws ArgumentException. Here an empty
        /// string fails in long.Parse with a FormatException, and "5@2@9" parses as user 5 of
        /// tenant 2.
        /// </summary>
        public static UserIdentifier Parse(string userIdentifierString)
        {
            var split = userIdentifierString.Split('@');
            return split.Length == 1 ? new UserIdentifier(null, long.Parse(split[0])) : new UserIdentifier(int.Parse(split[1]), long.Parse(split[0]));
        }

        public string ToUserIdentifierString() => TenantId == null ? UserId.ToString() : UserId + "@" + TenantId;
        public override bool Equals(object obj) => obj is UserIdentifier other && other.TenantId == TenantId && other.UserId == UserId;
        public override int GetHashCode() => (TenantId ?? 0) * 397 ^ UserId.GetHashCode();
        public override string ToString() => ToUserIdentifierString();
    }

    public interface IUserIdentifier
    {
        int? TenantId { get; }
        long UserId { get; }
    }

    public interface IHasErrorCode
    {
        int Code { get; set; }
    }

    public class NameValue : NameValue<string>
    {
        public NameValue() { }
        public NameValue(string name, string value) : base(name, value) { }
    }

    [Serializable]
    public class NameValue<T>
    {
        public string Name { get; set; }
        public T Value { get; set; }
        public NameValue() { }
        public NameValue(string name, T value) { Name = name; Value = value; }
    }
}

namespace Abp.UI
{
    /// <summary>An error whose message may be shown to the user as it is.</summary>
    [Serializable]
    public class UserFriendlyException : AbpException, IHasLogSeverity, IHasErrorCode
    {
        public string Details { get; private set; }
        public int Code { get; set; }
        public LogSeverity Severity { get; set; } = LogSeverity.Warn;

        public UserFriendlyException() { }
        public UserFriendlyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public UserFriendlyException(string message) : base(message) { }
        public UserFriendlyException(string message, LogSeverity severity) : base(message) { Severity = severity; }
        public UserFriendlyException(int code, string message) : this(message) { Code = code; }
        public UserFriendlyException(string message, string details) : this(message) { Details = details; }
        public UserFriendlyException(int code, string message, string details) : this(message, details) { Code = code; }
        public UserFriendlyException(string message, Exception innerException) : base(message, innerException) { }
        public UserFriendlyException(string message, string details, Exception innerException) : base(message, innerException) { Details = details; }
    }
}

namespace Abp.Domain.Entities
{
    [Serializable]
    public class EntityNotFoundException : AbpException
    {
        public Type EntityType { get; set; }
        public object Id { get; set; }
        public EntityNotFoundException() { }
        public EntityNotFoundException(Type entityType, object id) : this(entityType, id, null) { }
        public EntityNotFoundException(Type entityType, object id, Exception innerException)
            : base($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}", innerException)
        {
            EntityType = entityType;
            Id = id;
        }
        public EntityNotFoundException(string message) : base(message) { }
        public EntityNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace Abp.Authorization
{
    [Serializable]
    public class AbpAuthorizationException : AbpException, IHasLogSeverity
    {
        public LogSeverity Severity { get; set; } = LogSeverity.Warn;
        public AbpAuthorizationException() { }
        public AbpAuthorizationException(string message) : base(message) { }
        public AbpAuthorizationException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace Abp.Runtime.Validation
{
    [Serializable]
    public class AbpValidationException : AbpException, IHasLogSeverity
    {
        public IList<ValidationResult> ValidationErrors { get; set; } = new List<ValidationResult>();
        public LogSeverity Severity { get; set; } = LogSeverity.Warn;
        public AbpValidationException() { }
        public AbpValidationException(string message) : base(message) { }
        public AbpValidationException(string message, IList<ValidationResult> validationErrors) : base(message) { ValidationErrors = validationErrors; }
        public AbpValidationException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>A DTO that checks itself after the attribute checks have passed.</summary>
    public interface ICustomValidate
    {
        void AddValidationErrors(CustomValidationContext context);
    }

    public class CustomValidationContext
    {
        public List<ValidationResult> Results { get; }
        public Abp.Dependency.IIocResolver IocResolver { get; }
        public CustomValidationContext(List<ValidationResult> results, Abp.Dependency.IIocResolver iocResolver) { Results = results; IocResolver = iocResolver; }
    }

    public interface IShouldNormalize
    {
        void Normalize();
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public class DisableValidationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class EnableValidationAttribute : Attribute { }
}

namespace Abp.Logging
{
    public enum LogSeverity { Debug, Info, Warn, Error, Fatal }

    public interface IHasLogSeverity
    {
        LogSeverity Severity { get; set; }
    }

    /// <summary>Writes exceptions to the root logger with the severity they carry.</summary>
    public static class LogHelper
    {
        public static Castle.Core.Logging.ILogger Logger { get; private set; } = Castle.Core.Logging.NullLogger.Instance;

        static LogHelper()
        {
            try
            {
                if (Abp.Dependency.IocManager.Instance.IsRegistered(typeof(Castle.Core.Logging.ILoggerFactory)))
                    Logger = Abp.Dependency.IocManager.Instance.Resolve<Castle.Core.Logging.ILoggerFactory>().Create(typeof(LogHelper));
            }
            catch { }
        }

        public static void LogException(Exception ex) => LogException(Logger, ex);

        /// <summary>
        /// Only the message and the exception are written here. ABP, unlike this stub, also logs
        /// each validation error of an AbpValidationException.
        /// </summary>
        public static void LogException(Castle.Core.Logging.ILogger logger, Exception ex)
        {
            var severity = (ex as IHasLogSeverity)?.Severity ?? LogSeverity.Error;
            logger.Log(severity, ex.Message, ex);
        }

        public static void Log(this Castle.Core.Logging.ILogger logger, LogSeverity severity, string message, Exception exception = null)
        {
            switch (severity)
            {
                case LogSeverity.Fatal: logger.Fatal(message, exception); break;
                case LogSeverity.Error: logger.Error(message, exception); break;
                case LogSeverity.Warn: logger.Warn(message, exception); break;
                case LogSeverity.Info: logger.Info(message, exception); break;
                default: logger.Debug(message, exception); break;
            }
        }
    }
}

/*
 * Builds audit records for actions marked with UiAuditAttribute. One method finds the attribute on
 * a method, and the other fills an AuditorInfo from that attribute, the ABP session, the client
 * info provider and the JSON-serialized call arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using Abp.Auditing;
using Abp.Extensions;
using Abp.Runtime.Session;
using Abp.Timing;
using Newtonsoft.Json;
using UiPath.Core.Audit;
using UiPath.Core.Enums;
using UiPath.WebApi.Attributes;

namespace UiPath.WebApi.Helpers
{
    public class AuditHelper
    {
        /// <summary>
        /// The attribute, method, session and client info provider are dereferenced and must be
        /// non-null. A null type gives an empty service name. The client address, name and browser
        /// strings are cut to at most 64, 128 and 256 characters. The whole argument dictionary
        /// becomes one JSON object, e.g. {"id":5}.
        /// </summary>
        public static AuditorInfo CreateAuditInfo(UiAuditAttribute attr, Type type, MethodInfo method, IDictionary<string, object> arguments, IAbpSession session, IClientInfoProvider clientInfoProvider)
        {
            var info = new AuditorInfo
            {
                Component = attr.Component,
                Action = attr.Action,
                TenantId = session.TenantId,
                UserId = session.UserId,
                ImpersonatorUserId = session.ImpersonatorUserId,
                ImpersonatorTenantId = session.ImpersonatorTenantId,
                ServiceName = type?.FullName ?? "",
                MethodName = method.Name,
                Parameters = JsonConvert.SerializeObject(arguments),
                ExecutionTime = Clock.Now,
                ClientIpAddress = clientInfoProvider.ClientIpAddress.TruncateWithPostfix(64),
                ClientName = clientInfoProvider.ComputerName.TruncateWithPostfix(128),
                BrowserInfo = clientInfoProvider.BrowserInfo.TruncateWithPostfix(256),
                Version = AuditVersion.Version1,
                PersistWithoutChanges = attr.PersistWithoutChanges
            };

            return info;
        }

            
        /// <summary>
        /// Inherited attributes are included, and the first match is returned, or null when the
        /// method has none.
        /// </summary>
        public static UiAuditAttribute GetAuditAttribute(MethodInfo method)
        {
            return method
                .GetCustomAttributes(true)
                .OfType<UiAuditAttribute>()
                .FirstOrDefault();
        }

    }
}

/*
 * Maps a log line a robot sent to the Logs table. Each row belongs to exactly one tenant and one
 * organization unit, so queries can be filtered by both.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using UiPath.Core.Enums;

namespace UiPath.Core.Model
{
    /// <summary>
    /// A log line a robot sent.
    /// </summary>
    [Table("Logs")]
    public class UiLog : Entity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        public LogLevel Level { get; set; }

        public string WindowsIdentity { get; set; }

        public string ProcessName { get; set; }

        public DateTime TimeStamp { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Nullable, so a log line may carry no job key.
        /// </summary>
        public Guid? JobKey { get; set; }

        public string RawMessage { get; set; }

        public string RobotName { get; set; }

        /// <summary>
        /// Required by IMustHaveTenant.
        /// </summary>
        public int TenantId { get; set; }

        /// <summary>
        /// Required by IMustHaveOrganizationUnit.
        /// </summary>
        public long OrganizationUnitId { get; set; }
    }
}

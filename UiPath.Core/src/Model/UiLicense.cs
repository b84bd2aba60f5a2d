using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace UiPath.Core.Model
{
    /// <summary>
    /// A license as uploaded: its content is kept encrypted.
    /// </summary>
    [Table("Licenses")]
    public class UiLicense : FullAuditedEntity<long>, IMayHaveTenant
    {
        [Required]
        public string EncryptedLicenseInfo { get; set; }

        public int? TenantId { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace UiPath.Core.Model
{
    /// <summary>
    /// A process (package) released to an environment, with the versions it has had.
    /// </summary>
    [Table("Releases")]
    public class UiRelease : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        public Guid Key { get; set; }

        /// <summary>
        /// The package id of the process.
        /// </summary>
        [Required]
        [StringLength(128)]
        public string ProcessKey { get; set; }

        [StringLength(128)]
        public string Name { get; set; }

        [StringLength(500)]
        public string Description { get; set; }

        public long EnvironmentId { get; set; }

        [ForeignKey(nameof(EnvironmentId))]
        public virtual UiEnvironment Environment { get; set; }

        public bool IsProcessDeleted { get; set; }

        [InverseProperty(nameof(UiReleaseVersion.Release))]
        public virtual ICollection<UiReleaseVersion> Versions { get; set; }

        /// <summary>
        /// The version released last: the newest of the loaded versions that is not deleted.
        /// </summary>
        [NotMapped]
        public UiReleaseVersion CurrentVersion =>
            Versions?.Where(v => !v.IsDeleted).OrderByDescending(v => v.CreationTime).ThenByDescending(v => v.Id).FirstOrDefault();

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }

    [Table("ReleaseVersions")]
    public class UiReleaseVersion : FullAuditedEntity<long>
    {
        /// <summary>
        /// Null once the version is taken off its release.
        /// </summary>
        public long? ReleaseId { get; set; }

        [ForeignKey(nameof(ReleaseId))]
        public virtual UiRelease Release { get; set; }

        [Required]
        [StringLength(128)]
        public string VersionNumber { get; set; }

        /// <summary>
        /// Whether the package feed has no newer version; filled from the feed, not stored.
        /// </summary>
        [NotMapped]
        public bool IsLatestVersion { get; set; }
    }
}

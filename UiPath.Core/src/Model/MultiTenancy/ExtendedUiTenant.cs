using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace UiPath.Core.Model.MultiTenancy
{
    /// <summary>
    /// A tenant with what the tenant list shows of it: its administrator and last sign-in.
    /// </summary>
    [NotMapped]
    public class ExtendedUiTenant : UiTenant
    {
        public string AdminEmailAddress { get; set; }

        public string AdminName { get; set; }

        public string AdminSurname { get; set; }

        public DateTime? LastLoginTime { get; set; }
    }
}

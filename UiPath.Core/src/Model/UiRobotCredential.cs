using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace UiPath.Core.Model
{
    /// <summary>
    /// The encrypted Windows password of a robot.
    /// </summary>
    [Table("RobotCredentials")]
    public class UiRobotCredential : Entity<long>
    {
        public long RobotId { get; set; }

        public string Password { get; set; }
    }
}

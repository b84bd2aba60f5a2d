/*
 * Data holder for a job's execution status, result, execution point and robot id; Clone returns a
 * shallow member-wise copy.
 */
namespace UiPath.Models
{
    public class JobStatus
    {
        public JobStatus Clone()
        {
            return (JobStatus)this.MemberwiseClone();
        }

        public ExecutionStatus ExecutionStatus { get; set; }

        public string CompletedResult { get; set; }
        public string ExecutionPoint { get; set; }

        public System.Guid ExecutingRobotId { get; set; }

        public string AdditionalInfo { get; set; }
    }
}

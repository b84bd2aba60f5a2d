/*
 * Moves stored schedules to a new job-data format: Up queues a cleanup script, then reads each
 * schedule's id and Quartz key and rewrites that Quartz job's data map, and Down queues a script
 * that disables schedules. The reads and writes use their own SqlConnections and run as soon as Up
 * executes, while scripts passed to Sql are only queued and are run by Entity Framework after Up
 * returns.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Migrations;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Quartz;
using UiPath.Core.Settings;
using UiPath.Core.BackgroundJobs.Args;
using UiPath.Migrations.Clauses;

namespace UiPath.Migrations
{
    public partial class Schedules_Change_Internal_Format : DbMigration
    {
        public override void Up()
        {
            Sql(TSql.GetSqlFromResouce("SchedulesChangeFormat", "CleanTargetRobots.sql"));
            var schedules = GetSchedules();
            UpdateQuartzJobs(schedules);
        }

        public override void Down()
        {
            Sql(TSql.GetSqlFromResouce("SchedulesChangeFormat", "DisableSchedules.sql"));
        }

        private static string ConnectionString => ApplicationSettings.DefaultConnectionString;

        private static List<ScheduleData> GetSchedules()
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                var schedules = new List<ScheduleData>();
                // GetSchedules.sql must return the schedule id as a bigint in column 0 and the
                // Quartz key as a non-null string in column 1, or GetInt64 and GetString throw.
                var cmd = new SqlCommand(TSql.GetSqlFromResouce("SchedulesChangeFormat", "GetSchedules.sql"), connection);
                connection.Open();

                var reader = cmd.ExecuteReader();
                while (reader.Read())
                    schedules.Add(new ScheduleData { ScheduleId = reader.GetInt64(0), QuartzKey = reader.GetString(1) });

                return schedules;
            }
        }

        private void UpdateQuartzJobs(List<ScheduleData> schedules)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                // One command is prepared and reused, and only the two parameter values change per
                // schedule, so each schedule costs one UPDATE and an empty list issues none.
                var cmd = new SqlCommand(TSql.GetSqlFromResouce("SchedulesChangeFormat", "UpdateSchedule.sql"), connection);
                connection.Open();

                var quartzJobIdParam = cmd.Parameters.Add("@quartzJobId", SqlDbType.VarChar);
                var jobDataParams = cmd.Parameters.Add("@jobData", SqlDbType.VarBinary);

                foreach (var schedule in schedules)
                {
                    quartzJobIdParam.Value = schedule.QuartzKey;
                    // Each job's data now names StartProcessJob as the job type and carries only
                    // the schedule id as its arguments.
                    var jobDataMap = new JobDataMap {
                        { "AbpJobType", "UiPath.Core.BackgroundJobs.StartProcessJob, UiPath.Core" },
                        { "AbpJobArgs", new ScheduledStartProcessArgs { ScheduleId = schedule.ScheduleId } }
                    };

                    jobDataParams.Value = GetSerializedData(jobDataMap);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private byte[] GetSerializedData(object o)
        {
            using (var memoryStream = new MemoryStream())
            {
                var bf = new BinaryFormatter();
                bf.Serialize(memoryStream, o);

                // Serialize leaves the position at the end, so the stream is rewound before all
                // Length bytes are read back.
                memoryStream.Seek(0, SeekOrigin.Begin);

                using (var binaryReader = new BinaryReader(memoryStream))
                {
                    var byteArray = binaryReader.ReadBytes((int)memoryStream.Length);
                    return byteArray;
                }
            }
        }

        private class ScheduleData
        {
            public long ScheduleId { get; set; }
            public string QuartzKey { get; set; }
        }
    }
}

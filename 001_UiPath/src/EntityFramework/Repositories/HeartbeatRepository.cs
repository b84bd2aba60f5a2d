/*
 * Reads and writes robot heartbeat state with raw SQL run through the Entity Framework context of
 * the current unit of work. GetHeartbeatDataAsync gathers a robot's session, an optional job and
 * that job's release into one HeartbeatData row. UpdateStatesAsync writes the session state and,
 * when a job is given, the job's state in a single batch.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.EntityFramework;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Heartbeat;
using UiPath.EntityFramework.Util;

namespace UiPath.EntityFramework.Repositories
{
	/// <summary>
	/// SQL repository responsible for getting/updating data related to heartbeats
	/// </summary>
	public class HeartbeatRepository : IHeartbeatRepository
	{
		private readonly IDbContextProvider<UiPathDbContext> _dbContextProvider;

		public HeartbeatRepository(IDbContextProvider<UiPathDbContext> dbContextProvider)
		{
			_dbContextProvider = dbContextProvider;
		}

		/// <summary>
		/// The context is resolved on each access rather than cached, so both methods use the
		/// context that the active unit of work holds.
		/// </summary>
		public virtual UiPathDbContext Context => _dbContextProvider.GetDbContext();

		private static string GetHeartbeatDataSql => @"SELECT
	                                        Robots.TenantId,
	                                        Robots.OrganizationUnitId,
	                                        Sessions.Id AS SessionId,
	                                        Robots.Id AS RobotId,
	                                        Robots.Name AS RobotName,
	                                        Sessions.[State] AS RobotState,
	                                        Jobs.Id AS JobId,
	                                        Jobs.[Key] AS JobKey,
	                                        Jobs.StartTime AS JobStartTime,
	                                        Jobs.EndTime AS JobEndTime,
	                                        Jobs.Info AS JobInfo,
	                                        Jobs.State AS JobState,
	                                        Releases.ProcessKey AS ProcessKey
                                        FROM
	                                        Robots
	                                        INNER JOIN Sessions ON Sessions.RobotId = Robots.Id
	                                        LEFT JOIN Jobs ON Jobs.[Key] = @jobKey
	                                        LEFT JOIN Releases ON Releases.Id = Jobs.ReleaseId
                                        WHERE
	                                        Robots.[Key] = @robotKey";

		public async Task<HeartbeatData> GetHeartbeatDataAsync(string robotKey, Guid jobKey)
		{
			// Only the first row is taken, so an unknown robot key, or a robot without a session,
			// gives a null result.
			var result = await Context.Database.SqlQuery<HeartbeatData>(
				GetHeartbeatDataSql,
				SqlParametersNullSafe.Create("@robotKey", robotKey),
				SqlParametersNullSafe.Create("@jobKey", jobKey))
				.FirstOrDefaultAsync();

			// Normalize runs only on a found row, and a null result is returned as it is.
			result?.Normalize();

			return result;
		}

		/// <summary>
		/// Each heartbeat clears the unresponsive flag and stamps the reporting time on the robot's
		/// session rows.
		/// </summary>
		private static string SessionsUpdateSql => @"UPDATE
	                                            Sessions
                                            SET 
	                                            IsUnresponsive = 0,
	                                            ReportingTime = @reportingTime,
	                                            State = @robotState
                                            FROM
	                                            Sessions
	                                            INNER JOIN Robots ON Sessions.RobotId = Robots.Id
                                            WHERE
	                                            Robots.[Key] = @robotKey;
                                            ";

		private static string JobsUpdateSql => @"UPDATE 
											Jobs
										SET
											State = @jobState,
											Info = @jobInfo,
											StartTime = @jobStartTime,
											EndTime = @jobEndTime
										WHERE
											[Key] = @jobKey;
											";

		public async Task UpdateStatesAsync(HeartbeatData heartbeat, RobotStatus robotStatus, UiJob job)
		{
			// The job statement is appended only when a job is given. Both statements end in a
			// semicolon, so they run as one batch in a single round trip.
			var query = SessionsUpdateSql + (job != null ? JobsUpdateSql : string.Empty);

			var parameters = new List<object> {
				SqlParametersNullSafe.Create("@reportingTime", robotStatus.ReportingTime),
				SqlParametersNullSafe.Create("@robotState", (int)robotStatus.RobotState),
				SqlParametersNullSafe.Create("@robotKey", robotStatus.RobotKey)};

			// Job parameters are added exactly when the job statement is present. The batch refers
			// to @jobState and the other job variables, and SQL Server rejects a batch that uses
			// an undeclared variable.
			if (job != null)
			{
				parameters.AddRange(new List<object> {
						SqlParametersNullSafe.Create("@jobState", (int)job.State),
						SqlParametersNullSafe.Create("@jobInfo", job.Info),
						SqlParametersNullSafe.Create("@jobKey", job.Key),
						SqlParametersNullSafe.Create("@jobStartTime", job.StartTime),
						SqlParametersNullSafe.Create("@jobEndTime", job.EndTime)});
			}

			await Context.Database.ExecuteSqlCommandAsync(query, parameters.ToArray());
		}
	}
}

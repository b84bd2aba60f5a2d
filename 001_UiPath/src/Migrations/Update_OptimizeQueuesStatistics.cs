/*
 * Up replaces the queue statistics recalculation procedure and its helper function with the
 * OptimizeQueuesStatistics scripts, then runs a seeding script, and Down restores both from the
 * AddQueuesStatistics scripts.
 */
using System.Data.Entity.Migrations;
using UiPath.Migrations.Clauses;

namespace UiPath.Migrations
{
    public partial class Update_OptimizeQueuesStatistics : DbMigration
    {
        public override void Up()
        {
            // The procedure is dropped first so that CreateStoredProcedure can recreate it under
            // the same name with the new body.
            DropStoredProcedure("dbo.spRecalculateQueueProcessingRecordsStatistics");

            Sql(TSql.GetSqlFromResouce("OptimizeQueuesStatistics", "Alter_GetQueueProcessingRecordsStatistics_Function.sql"));

            CreateStoredProcedure(
                "dbo.spRecalculateQueueProcessingRecordsStatistics",
                p => new
                {
                    Date = p.DateTime(),
                    MaxDate = p.DateTime(),
                    QueueDefinitionId = p.Int(),
                    TenantId = p.String(maxLength: 500)
                }, TSql.GetSqlFromResouce("OptimizeQueuesStatistics", "Alter_RecalculateQueueProcessingRecordsStatistics_StoredProcedure.sql"));

            // Seeding is queued last, so Entity Framework runs it after the new function and
            // procedure are in place.
            Sql(TSql.GetSqlFromResouce("OptimizeQueuesStatistics", "Seed_AllReports.sql"));
        }

        public override void Down()
        {
            DropStoredProcedure("dbo.spRecalculateQueueProcessingRecordsStatistics");

            // Down reruns the earlier Create script for the function, then recreates the procedure
            // with the same parameters as Up.
            Sql(TSql.GetSqlFromResouce("AddQueuesStatistics", "Create_GetQueueProcessingRecordsStatistics_Function.sql"));
            CreateStoredProcedure(
                "dbo.spRecalculateQueueProcessingRecordsStatistics",
                p => new
                {
                    Date = p.DateTime(),
                    MaxDate = p.DateTime(),
                    QueueDefinitionId = p.Int(),
                    TenantId = p.String(maxLength: 500)
                }, TSql.GetSqlFromResouce("AddQueuesStatistics", "Create_RecalculateQueueProcessingRecordsStatistics_StoredProcedure.sql"));
        }
    }
}

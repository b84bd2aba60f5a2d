/*
 * Drops the dbo.spDeleteArchievedItems stored procedure on upgrade and recreates it on rollback.
 */
using System.Data.Entity.Migrations;

namespace UiPath.Migrations
{
    public partial class Delete_RemoveArchivedStoredProcedure : DbMigration
    {
        public override void Up()
        {
            DropStoredProcedure("dbo.spDeleteArchievedItems");
        }
        
        public override void Down()
        {
            // The recreated procedure deletes a queue definition's QueueItems that ended at or
            // before MaxDate, except those with Status 0 or 1 or with ReviewStatus 1.
            CreateStoredProcedure(
                "dbo.spDeleteArchievedItems",
                p => new
                    {
                        MaxDate = p.DateTime(),
                        QueueDefinitionId = p.Long(),
                    },
                @"BEGIN
	                    DELETE FROM QueueItems 
	                    WHERE QueueDefinitionId = @QueueDefinitionId AND EndProcessing <= @MaxDate AND Status <> 0 AND Status <> 1 AND ReviewStatus <> 1;
                    END");
        }
    }
}

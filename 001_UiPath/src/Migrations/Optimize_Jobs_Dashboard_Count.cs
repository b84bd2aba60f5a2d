/*
 * Indexes Jobs.State on upgrade and drops it on rollback as IX_State, the name Entity Framework's
 * CreateIndex gives it by default.
 */
using System.Data.Entity.Migrations;

namespace UiPath.Migrations
{
    public partial class Optimize_Jobs_Dashboard_Count : DbMigration
    {
        public override void Up()
        {
            CreateIndex("dbo.Jobs", "State");
        }

        public override void Down()
        {
            DropIndex("dbo.Jobs", "IX_State");
        }
    }
}

/*
 * Adds the non-unique index IX_OData_Reference on QueueItems, keyed first by QueueDefinitionId and
 * then by Reference, so filters on QueueDefinitionId alone or on both can seek it; Down drops it.
 */
using System.Data.Entity.Migrations;
using System.Resources;

namespace UiPath.Migrations
{
    public sealed partial class Add_QueueItems_Reference_Index : DbMigration
    {
        public override void Up()
        {
            CreateIndex("dbo.QueueItems", new[] { "QueueDefinitionId", "Reference" }, name: "IX_OData_Reference");
        }
        
        public override void Down()
        {
            DropIndex("dbo.QueueItems", "IX_OData_Reference");
        }
    }
}

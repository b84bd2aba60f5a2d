/*
 * Adds a composite index on audit log entities by EntityId and EntityName. Down undoes the steps
 * in reverse order.
 */
using System.Data.Entity.Migrations;

namespace UiPath.Migrations
{
    public partial class Audit_Add_Indexes : DbMigration
    {
        public override void Up()
        {
            // The column gets a 256-character limit first, because SQL Server cannot use an
            // unbounded nvarchar(max) column as an index key.
            AlterColumn("dbo.AuditLogEntities", "EntityName", c => c.String(maxLength: 256));
            
            CreateIndex("dbo.AuditLogEntities", new[] { "EntityId", "EntityName" }, name: "IX_EntityNameAndId");
        }
        
        public override void Down()
        {
            // The index must be dropped before the column goes back to unbounded, or the alter
            // would fail.
            DropIndex("dbo.AuditLogEntities", "IX_EntityNameAndId");
            
            AlterColumn("dbo.AuditLogEntities", "EntityName", c => c.String());
        }
    }
}

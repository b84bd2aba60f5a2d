/*
 * Creates the unique index IX_UniqueTenancyName on Tenants over TenancyName and DeletionTime, so a
 * tenancy name can recur only with a different deletion time; Down drops it.
 */
using System.Data.Entity.Migrations;
using System.Resources;

namespace UiPath.Migrations
{
    public sealed partial class Add_Tenant_TenancyName_Unique_Index : DbMigration
    {
        public override void Up()
        {
            CreateIndex("dbo.Tenants", new[] { "TenancyName", "DeletionTime" }, unique: true, name: "IX_UniqueTenancyName");
        }
        
        public override void Down()
        {
            DropIndex("dbo.Tenants", "IX_UniqueTenancyName");
        }
    }
}

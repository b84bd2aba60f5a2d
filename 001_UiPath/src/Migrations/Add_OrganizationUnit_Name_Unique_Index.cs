/*
 * Creates the unique index IX_OrganizationUnitDisplayName on OrganizationUnits over DisplayName,
 * TenantId and DeletionTime, so a display name may repeat only under another tenant or deletion
 * time; Down drops it.
 */
using System.Data.Entity.Migrations;

namespace UiPath.Migrations
{
    public sealed partial class Add_OrganizationUnit_Name_Unique_Index : DbMigration
    {
        public override void Up()
        {
            CreateIndex("dbo.OrganizationUnits", new[] { "DisplayName", "TenantId", "DeletionTime" }, unique: true, name: "IX_OrganizationUnitDisplayName");
        }

        public override void Down()
        {
            DropIndex("dbo.OrganizationUnits", "IX_OrganizationUnitDisplayName");
        }
    }
}

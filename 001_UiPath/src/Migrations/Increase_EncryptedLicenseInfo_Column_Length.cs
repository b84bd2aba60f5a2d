/*
 * Removes the length limit and unique index from the encrypted license column so longer values
 * fit. Down restores the limit and the index.
 */
using System.Data.Entity.Migrations;

namespace UiPath.Migrations
{
    public partial class Increase_EncryptedLicenseInfo_Column_Length : DbMigration
    {
        public override void Up()
        {
            // The unique index is dropped first, because the column can't stay an index key once
            // it becomes nvarchar(max).
            DropIndex("dbo.Licenses", new[] { "EncryptedLicenseInfo" });
            AlterColumn("dbo.Licenses", "EncryptedLicenseInfo", c => c.String(nullable: false));
        }
        
        public override void Down()
        {
            // 450 characters times 2 bytes is 900 bytes, within SQL Server's index key size. Down
            // sets the length before rebuilding the index.
            AlterColumn("dbo.Licenses", "EncryptedLicenseInfo", c => c.String(nullable: false, maxLength: 450));
            CreateIndex("dbo.Licenses", "EncryptedLicenseInfo", unique: true);
        }
    }
}

/*
 * Limits QueueItemComments.Text to 512 characters, and Down restores a string column with no
 * length limit. Up fails in SQL Server if any stored comment is longer than 512 characters.
 */
using System;
using System.Data.Entity.Migrations;
using System.Resources;

namespace UiPath.Migrations
{
    public sealed partial class Update_QueueItemComments_TextLength : DbMigration
    {
        public override void Up()
        {
            AlterColumn("dbo.QueueItemComments", "Text", c => c.String(maxLength: 512));
        }
        
        public override void Down()
        {
            AlterColumn("dbo.QueueItemComments", "Text", c => c.String());
        }
    }
}

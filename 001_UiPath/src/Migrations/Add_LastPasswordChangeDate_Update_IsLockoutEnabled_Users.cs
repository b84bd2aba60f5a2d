/*
 * Adds a non-nullable LastPasswordChangeDate column to the Users table, stamps every existing user
 * with the current time, and turns lockout on for all users. Down drops the column and sets
 * lockout off for every user, whatever each user had before. Each raw statement is written to
 * Trace before it is queued with Sql.
 */
using Abp.Timing;
using System;
using System.Data.Entity.Migrations;
using System.Diagnostics;
using UiPath.Core.Extensions;

namespace UiPath.Migrations
{
    public sealed partial class Add_LastPasswordChangeDate_Update_IsLockoutEnabled_Users : DbMigration
    {
        private const string UpdateUsersFormat = "UPDATE [dbo].[Users] SET [LastPasswordChangeDate] = '{0}'";
        private const string UpdateUsersIsLockout = "UPDATE [dbo].[Users] SET [IsLockoutEnabled] = {0}";

        public override void Up()
        {
            AddColumn("dbo.Users", "LastPasswordChangeDate", c => c.DateTime(nullable: false, defaultValueSql: "GETUTCDATE()"));

            // The timestamp is taken once, so every existing row gets the same value, which
            // replaces the GETUTCDATE() default the new column received on creation.
            string formatDate = Clock.Now.ToSqlString();
            string updateUsersSql = string.Format(UpdateUsersFormat, formatDate);
            Trace.WriteLine(updateUsersSql);
            Sql(updateUsersSql);

            string updateLockoutSql = string.Format(UpdateUsersIsLockout, 1);
            Trace.WriteLine(updateLockoutSql);
            Sql(updateLockoutSql);
        }

        public override void Down()
        {
            DropColumn("dbo.Users", "LastPasswordChangeDate");

            string updateLockoutSql = string.Format(UpdateUsersIsLockout, 0);
            Trace.WriteLine(updateLockoutSql);
            Sql(updateLockoutSql);
        }
    }
}

/*
 * Encrypts the stored SMTP password setting in place. Up reads every Settings row with that name
 * over a separate connection, protects each non-empty value and queues a parameterized UPDATE for
 * it. Down reads the same rows and unprotects them. Reads run immediately, while the updates run
 * later with the migration.
 */
using Abp.Configuration;
using Mirabeau.MsSql.Library;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Migrations;
using System.Data.SqlClient;
using UiPath.Core.Extensions;
using UiPath.Core.Settings;

namespace UiPath.Migrations
{
    /// <summary>
    /// Encrypt passwords at rest from db for Smpt settings.
    /// </summary>
    public sealed partial class Encrypt_Smtp_Password_Settings : DbMigration
    {
        /// <summary>
        /// The setting name is spliced in with string.Format; the only value ever passed is the
        /// constant in GetSettings.
        /// </summary>
        private const string GetSettingsSqlFormat = "SELECT Id, Value FROM [dbo].[Settings] WHERE Name = '{0}';";
        private const string UpdateSettingSql = "UPDATE [dbo].[Settings] SET [Value] = @value WHERE Id = @id;";

        private static string ConnectionString => ApplicationSettings.DefaultConnectionString;

        public override void Up()
        {
            foreach (var smptPasswordSetting in GetSettings())
            {
                // Empty values are skipped, so rows without a password stay empty instead of being
                // replaced with ciphertext.
                if (!string.IsNullOrEmpty(smptPasswordSetting.Value))
                {
                    smptPasswordSetting.Value = smptPasswordSetting.Value.Protect();
                    string updateSetting = GetUpdateSettingSql(smptPasswordSetting);
                    Sql(updateSetting);
                }
            }
        }

        public override void Down()
        {
            foreach (var smptPasswordSetting in GetSettings())
            {
                if (!string.IsNullOrEmpty(smptPasswordSetting.Value))
                {
                    smptPasswordSetting.Value = smptPasswordSetting.Value.Unprotect();
                    string updateSetting = GetUpdateSettingSql(smptPasswordSetting);
                    Sql(updateSetting);
                }
            }
        }

        /// <summary>
        /// SqlGenerator inlines the parameters into one literal SQL string, because Sql accepts
        /// text only and has no SqlParameter arguments.
        /// </summary>
        private static string GetUpdateSettingSql(Setting setting)
        {
            var generator = new SqlGenerator();
            return generator.CreateExecutableSqlStatement(UpdateSettingSql, CommandType.Text, new[]
            {
                new SqlParameter("value", setting.Value),
                new SqlParameter("id", setting.Id)
            });
        }

        private static IEnumerable<Setting> GetSettings()
        {
            const string SmtpPasswordSettingName = "Abp.Net.Mail.Smtp.Password";

            List<Setting> settings = new List<Setting>();
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                string getSettingSql = string.Format(GetSettingsSqlFormat, SmtpPasswordSettingName);
                SqlCommand selectCommand = new SqlCommand(getSettingSql, connection);
                SqlDataReader reader = selectCommand.ExecuteReader();
                while (reader.Read())
                {
                    // GetInt64 and GetString require Id to be bigint and Value to be non-null; a
                    // NULL Value throws here.
                    Setting setting = new Setting
                    {
                        Id = reader.GetInt64(0),
                        Value = reader.GetString(1)
                    };

                    settings.Add(setting);
                }
            }

            return settings;
        }
    }
}

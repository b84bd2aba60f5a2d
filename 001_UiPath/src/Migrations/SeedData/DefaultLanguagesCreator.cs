/*
 * Seeds a fixed list of eight languages and adds each one that is missing. InitialLanguages is
 * built once, in the static constructor, and is shared by every instance. Create walks this list
 * in order, checks each entry against the database, and saves the additions one at a time.
 */
using System.Collections.Generic;
using Abp.Localization;
using System.Linq;
using UiPath.EntityFramework;

namespace UiPath.Migrations.SeedData
{
    public class DefaultLanguagesCreator
    {
        private readonly UiPathDbContext _context;

        public static List<ApplicationLanguage> InitialLanguages { get; private set; }

        static DefaultLanguagesCreator()
        {
            // Every entry has a null tenant id, so the languages are not tied to any one tenant.
            // The arguments are tenant id, culture name, display name and flag icon class.
            InitialLanguages = new List<ApplicationLanguage>
            {
                new ApplicationLanguage(null, "en", "English", "famfamfam-flag-gb"),
                new ApplicationLanguage(null, "tr", "Türkçe", "famfamfam-flag-tr"),
                new ApplicationLanguage(null, "zh-CN", "简体中文", "famfamfam-flag-cn"),
                new ApplicationLanguage(null, "pt-BR", "Português-BR", "famfamfam-flag-br"),
                new ApplicationLanguage(null, "es", "Español", "famfamfam-flag-es"),
                new ApplicationLanguage(null, "fr", "Français", "famfamfam-flag-fr"),
                new ApplicationLanguage(null, "it", "Italiano", "famfamfam-flag-it"),
                new ApplicationLanguage(null, "ja", "日本語", "famfamfam-flag-jp")
            };
        }

        public DefaultLanguagesCreator(UiPathDbContext context)
        {
            _context = context;
        }

        public void Create()
        {
            CreateLanguages();
        }

        private void CreateLanguages()
        {
            foreach (var language in InitialLanguages)
            {
                AddLanguageIfNotExists(language);
            }
        }

        private void AddLanguageIfNotExists(ApplicationLanguage language)
        {
            // A language counts as existing when both the tenant id and the culture name match;
            // its display name and icon are not compared.
            if (_context.Languages.Any(l => l.TenantId == language.TenantId && l.Name == language.Name))
            {
                return;
            }

            _context.Languages.Add(language);

            // Saving after each add means the next Any query, which runs against the database,
            // already sees this row, so duplicate names in the list are inserted only once.
            _context.SaveChanges();
        }
    }
}

/*
 * Adds an edition named "Standard" only when no edition with that name exists, so running it more
 * than once adds no duplicate. Callers create it with a context and call Create, which saves
 * straight away.
 */
using System.Linq;
using UiPath.EntityFramework;

namespace UiPath.Migrations.SeedData
{
    public class DefaultEditionsCreator
    {
        private readonly UiPathDbContext _context;

        public DefaultEditionsCreator(UiPathDbContext context)
        {
            _context = context;
        }

        public void Create()
        {
            CreateEditions();
        }

        private void CreateEditions()
        {
            // The lookup is by Name alone; DisplayName is set only on a newly created row.
            var defaultEdition = _context.Editions.FirstOrDefault(e => e.Name == "Standard");
            if (defaultEdition == null)
            {
                defaultEdition = new Abp.Application.Editions.Edition { Name = "Standard", DisplayName = "Standard" };
                _context.Editions.Add(defaultEdition);
                _context.SaveChanges();
            }
        }
    }
}

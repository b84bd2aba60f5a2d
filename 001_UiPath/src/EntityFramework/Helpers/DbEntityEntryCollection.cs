/*
 * Groups tracked entries into four lists (unchanged, modified, deleted, added) that callers fill.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity.Infrastructure;

namespace UiPath.EntityFramework.Helpers
{
    public class DbEntityEntryCollection
    {
        public List<DbEntityEntry> Unchanged { get; set; }
        public List<DbEntityEntry> Modified { get; set; }
        public List<DbEntityEntry> Deleted { get; set; }
        public List<DbEntityEntry> Added { get; set; }

        public bool Any()
        {
            // Null lists count as empty, so an instance with no lists set returns false.
            return Modified?.Any() == true || Deleted?.Any() == true || Added?.Any() == true || Unchanged?.Any() == true;
        }
    }
}

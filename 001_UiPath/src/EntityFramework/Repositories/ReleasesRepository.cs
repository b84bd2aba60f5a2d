/*
 * Persists releases and their versions through the EF context. Update and UpdateAsync load the
 * stored release with its Versions and copy the incoming scalar values onto the tracked entity.
 * They then reconcile the tracked Versions collection by Id: versions missing from the incoming
 * release are removed, and incoming ones not yet present are loaded by Id and added.
 * RemoveInactiveVersions marks matching versions for deletion. None of these methods call
 * SaveChanges themselves.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.EntityFramework;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
namespace UiPath.EntityFramework.Repositories
{
    public class ReleasesRepository : UiPathRepositoryBase<UiRelease>, IReleasesRepository
    {
        public ReleasesRepository(IDbContextProvider<UiPathDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        /// <summary>
        /// The stored release is loaded with its versions and takes the incoming values, so the tracked
        /// collection can be compared by Id with the incoming one. The release must exist, because
        /// dbRelease.Versions is read without a null check.
        /// </summary>
        public override UiRelease Update(UiRelease newRelease)
        {
            var dbRelease = Table.Include(release => release.Versions).FirstOrDefault(a => a.Id == newRelease.Id);
            UpdatePrimitiveValues(newRelease, dbRelease);
            AddRemoveNavigationProperties(newRelease, newRelease.Versions, dbRelease, dbRelease.Versions);
            // The incoming object is returned, not the tracked dbRelease that carries the changes.
            return newRelease;
        }

        public override async Task<UiRelease> UpdateAsync(UiRelease newRelease)
        {
            var dbRelease = await Table.Include(release => release.Versions).FirstOrDefaultAsync(a => a.Id == newRelease.Id);
            UpdatePrimitiveValues(newRelease, dbRelease);
            AddRemoveNavigationProperties(newRelease, newRelease.Versions, dbRelease, dbRelease.Versions);

            return newRelease;
        }

        /// <summary>
        /// Selects versions whose VersionNumber equals packVersion and whose release's ProcessKey
        /// equals packageId, and marks each one as removed on the context; the rows are deleted
        /// when the context is saved.
        /// </summary>
        public async Task RemoveInactiveVersions(string packageId, string packVersion)
        {
            var versions = await Context.ReleaseVersions
                   .Where(v => v.VersionNumber == packVersion && v.Release.ProcessKey == packageId).ToListAsync();
            foreach (var version in versions)
            {
                Context.ReleaseVersions.Remove(version);
            }
        }

        private void UpdatePrimitiveValues(UiRelease newRelease, UiRelease dbRelease)
        {
            // Find checks the context's tracked entities first, so after the Include query this
            // returns the already loaded release instead of querying again. SetValues copies
            // scalar properties only, not Versions.
            var dbEntry = Table.Find(newRelease.Id);
            if (dbEntry != null)
            {
                Context.Entry(dbEntry).CurrentValues.SetValues(newRelease);
            }
        }

        /// <summary>
        /// Stored children whose Id is absent from newCollection are collected first and removed
        /// after the loop, because removing them inside the foreach over dbCollection would
        /// invalidate its enumerator. Each incoming child not already present is then fetched with
        /// Find and added. A null newCollection skips both passes and leaves dbCollection
        /// unchanged.
        /// </summary>
        private void AddRemoveNavigationProperties<T>(UiRelease newRelease, ICollection<T> newCollection, UiRelease dbRelease, ICollection<T> dbCollection) where T: Entity<long>
        {
            var removedChildren = new List<T>();
            foreach (var dbChild in dbCollection)
            {
                if (newCollection != null && !newCollection.Any(r => r.Id == dbChild.Id))
                {
                    removedChildren.Add(dbChild);
                }
            }

            removedChildren.ForEach(r => dbCollection.Remove(r));
            if (newRelease != null && newCollection != null)
            {
                foreach (var newChild in newCollection)
                {
                    var existingChild = dbCollection.FirstOrDefault(dbRobot => dbRobot.Id == newChild.Id);
                    if (existingChild == null)
                    {
                        existingChild = Context.Set<T>().Find(newChild.Id);
                        dbCollection.Add(existingChild);
                    }
                }
            }
        }
    }
}

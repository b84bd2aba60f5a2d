/*
 * Uses the .nupkg files in the feed folder as the catalogue of processes, with no database table.
 * Each query rereads the folder, opens every package as a zip and builds a UiProcess from the
 * metadata of its root .nuspec. Versions are ordered by a numeric parse, and the first of each id,
 * compared case-insensitively, is marked latest. Listing, paging, counting, existence checks and
 * deletion all start from that list. Uploads are read into memory, checked the same way and
 * written as id.version.nupkg. Deletion is refused for versions or packages that releases still
 * reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Abp.Domain.Services;
using Abp.UI;
using UiPath.Core.Exceptions;
using UiPath.Core.Model;
using UiPath.Core.NuGetServer;

namespace UiPath.Core.Services
{
    /// <summary>
    /// The processes: the .nupkg packages of the feed folder, one file per package version.
    /// </summary>
    public class ProcessesManager : DomainService
    {
        private readonly INuGetRepositoryManager _nuGetRepositoryManager;

        public ProcessesManager(INuGetRepositoryManager nuGetRepositoryManager)
        {
            _nuGetRepositoryManager = nuGetRepositoryManager;
        }

        /// <summary>
        /// Every package version, newest first within a package.
        /// </summary>
        private List<UiProcess> ReadAll()
        {
            var folder = _nuGetRepositoryManager.PackagesPath;
            // A missing folder yields no packages rather than an error.
            if (!Directory.Exists(folder))
            {
                return new List<UiProcess>();
            }

            // Files without a usable nuspec are dropped. Ordering by id, then by parsed version
            // descending, makes the first of each id group its newest version.
            var all = Directory.GetFiles(folder, "*.nupkg").Select(ReadPackage).Where(p => p != null)
                .OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ThenByDescending(p => ParseVersion(p.Version)).ToList();
            foreach (var group in all.GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase))
            {
                // IsLatestVersion is set on freshly read objects, so the mark holds only within
                // this call's list.
                group.First().IsLatestVersion = true;
            }

            return all;
        }

        private static UiProcess ReadPackage(string file)
        {
            using (var zip = ZipFile.OpenRead(file))
            {
                // Only a nuspec at the zip root counts: zip entry names separate folders with '/',
                // so a nested nuspec contains one.
                var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase) && !e.FullName.Contains("/"));
                if (entry == null)
                {
                    return null;
                }

                using (var stream = entry.Open())
                {
                    // The file's last write time in UTC serves as the published time.
                    return ReadNuspec(XDocument.Load(stream), File.GetLastWriteTimeUtc(file));
                }
            }
        }

        private static UiProcess ReadNuspec(XDocument nuspec, DateTime published)
        {
            // Elements are matched by local name, so the nuspec's XML namespace has no effect on
            // the lookup.
            var metadata = nuspec.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata");
            // The helper returns null when metadata or the named element is missing.
            string Value(string name) => metadata?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            // A package needs both id and version. A missing title falls back to the id.
            if (string.IsNullOrEmpty(Value("id")) || string.IsNullOrEmpty(Value("version")))
            {
                return null;
            }

            return new UiProcess
            {
                Id = Value("id"),
                Version = Value("version"),
                Title = Value("title") ?? Value("id"),
                Description = Value("description"),
                Published = new DateTimeOffset(published, TimeSpan.Zero)
            };
        }

        private static Version ParseVersion(string version)
        {
            // Only the leading digits and dots are kept, and outer dots are trimmed. For example,
            // "1.2.3-beta" becomes "1.2.3", so a prerelease compares equal to its release.
            var numeric = new string((version ?? string.Empty).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
            // A lone number gets ".0" appended because Version needs at least two parts, so "2"
            // becomes 2.0. Anything unparsable, such as "v1" (reduced to ""), becomes 0.0 and
            // sorts as oldest.
            return System.Version.TryParse(numeric.Contains(".") ? numeric : numeric + ".0", out var parsed) ? parsed : new Version(0, 0);
        }

        /// <summary>
        /// The latest version of each package whose id or title contains the filter, sorted by
        /// the named property (Id, Title, Version, Published) and paged.
        /// </summary>
        public QueryResult<UiProcess> FindFiltered(string containsFilter, string sortExpression, bool ascending, int skip, int pageSize)
        {
            // Only the latest versions are filtered. The filter matches anywhere in the id or the
            // title, ignoring case, and a null title counts as empty.
            var latest = ReadAll().Where(p => p.IsLatestVersion)
                .Where(p => string.IsNullOrEmpty(containsFilter)
                            || p.Id.IndexOf(containsFilter, StringComparison.OrdinalIgnoreCase) >= 0
                            || (p.Title ?? string.Empty).IndexOf(containsFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            Func<UiProcess, object> key;
            switch (sortExpression)
            {
                case nameof(UiProcess.Title): key = p => p.Title; break;
                // Versions sort numerically by their parsed value, so 1.10 comes after 1.9, not
                // before it.
                case nameof(UiProcess.Version): key = p => ParseVersion(p.Version); break;
                case nameof(UiProcess.Published): key = p => p.Published; break;
                // Any other name, including null, sorts by Id.
                default: key = p => p.Id; break;
            }

            var sorted = ascending ? latest.OrderBy(key) : latest.OrderByDescending(key);
            // The total is the filtered count before paging, for the caller's pager.
            return new QueryResult<UiProcess>(Page(sorted, skip, pageSize), latest.Count);
        }

        private static List<UiProcess> Page(IEnumerable<UiProcess> items, int skip, int pageSize)
        {
            // A negative skip counts as 0. A pageSize of 0 or less returns everything after the
            // skip.
            items = items.Skip(Math.Max(skip, 0));
            return (pageSize > 0 ? items.Take(pageSize) : items).ToList();
        }

        /// <summary>
        /// The package's versions, marked active where a release uses them.
        /// </summary>
        public QueryResult<UiProcess> GetProcessVersions(string processId, ReleasesManager releasesManager, bool ascending, int skip, int pageSize)
        {
            var versions = GetVersions(processId);
            // Releases with the process key are loaded first; those without a current version are
            // then dropped in memory. Version strings must match exactly to mark a version active.
            var used = releasesManager.FindAll().Where(r => r.ProcessKey == processId).ToList()
                .Where(r => r.CurrentVersion != null).Select(r => r.CurrentVersion.VersionNumber).ToList();
            versions.ForEach(v => v.IsActive = used.Contains(v.Version));
            var sorted = ascending ? versions.OrderBy(v => ParseVersion(v.Version)) : versions.OrderByDescending(v => ParseVersion(v.Version));
            return new QueryResult<UiProcess>(Page(sorted, skip, pageSize), versions.Count);
        }

        /// <summary>
        /// The package's versions, newest first.
        /// </summary>
        public List<UiProcess> GetVersions(string processId)
        {
            // Ids match ignoring case, and ReadAll's order is kept, so the newest version comes
            // first.
            return ReadAll().Where(p => string.Equals(p.Id, processId, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public bool IsPackageDefined(string processKey)
        {
            return GetVersions(processKey).Any();
        }

        public bool PackageExists(UiFullProcessKey key)
        {
            // The version match ignores case, as the id match in GetVersions does.
            return GetVersions(key.ProcessKey).Any(p => string.Equals(p.Version, key.Version, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The newest version of the key's package.
        /// </summary>
        public UiProcess GetLatestProcessVersion(UiFullProcessKey key)
        {
            // The first of GetVersions is the package's newest version by parsed value.
            return GetVersions(key.ProcessKey).FirstOrDefault() ?? throw new NotFoundException("The package {0} is not available anymore.", key.ProcessKey);
        }

        public long Count()
        {
            return ReadAll().Count(p => p.IsLatestVersion);
        }

        /// <summary>
        /// Deletes a package ("id") or one version ("id:version"); a version a release uses, or a
        /// package any release uses, is refused.
        /// </summary>
        public Task DeleteProcess(string key, ReleasesManager releasesManager)
        {
            // A key such as "Invoice:1.0.2" splits into id "Invoice" and version "1.0.2". Without
            // a colon the version is null and the whole package is targeted; parts after the
            // second are ignored.
            var parts = (key ?? string.Empty).Split(':');
            var id = parts[0];
            var version = parts.Length > 1 ? parts[1] : null;
            var releases = releasesManager.FindAll().Where(r => r.ProcessKey == id).ToList();
            // Without a version, any release on the id blocks deletion. With one, only a release
            // whose current version string equals it blocks deletion.
            if (releases.Any(r => version == null || r.CurrentVersion?.VersionNumber == version))
            {
                throw new UserFriendlyException("The package is used by a process.");
            }

            var folder = _nuGetRepositoryManager.PackagesPath;
            foreach (var process in GetVersions(id).Where(p => version == null || p.Version == version))
            {
                // The file name is rebuilt from the nuspec's id and version in the
                // id.version.nupkg form that UploadPackage writes.
                File.Delete(Path.Combine(folder, process.Id + "." + process.Version + ".nupkg"));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores the package as "id.version.nupkg"; a version already there is refused.
        /// </summary>
        public void UploadPackage(Stream packageStream)
        {
            // The upload is buffered so that its bytes can be opened as a zip and later written
            // out unchanged.
            var memory = new MemoryStream();
            packageStream.CopyTo(memory);
            memory.Position = 0;
            UiProcess process;
            // leaveOpen true keeps the memory stream usable after the archive is disposed, because
            // its bytes are written out later.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Read, true))
            {
                var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase) && !e.FullName.Contains("/"));
                using (var stream = entry?.Open())
                {
                    // A missing root nuspec, or one without id or version, leaves process null.
                    // The upload time is used as the published time.
                    process = stream == null ? null : ReadNuspec(XDocument.Load(stream), DateTime.UtcNow);
                }
            }

            if (process == null)
            {
                throw new BadRequestException("The file is not a valid package.");
            }

            // Duplicates are detected ignoring case on both id and version.
            if (PackageExists(new UiFullProcessKey(process.Id, process.Version)))
            {
                throw new BadRequestException($"The package {process.Id} {process.Version} already exists.");
            }

            // CreateDirectory does nothing when the folder already exists, so the first upload
            // works on an empty feed.
            Directory.CreateDirectory(_nuGetRepositoryManager.PackagesPath);
            File.WriteAllBytes(Path.Combine(_nuGetRepositoryManager.PackagesPath, process.Id + "." + process.Version + ".nupkg"), memory.ToArray());
        }
    }
}

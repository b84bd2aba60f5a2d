// Stands in for CredentialManagement.Credential (the Windows Credential Manager wrapper, not served):
// credentials are kept per target in a file under the user's local application data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CredentialManagement
{
    public enum CredentialType { None = 0, Generic = 1, DomainPassword, DomainCertificate, DomainVisiblePassword }

    public enum PersistanceType { Session = 1, LocalComputer, Enterprise }

    public class Credential : IDisposable
    {
        internal static string StoreFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialManagement", "credentials");

        public Credential() { }

        public Credential(string username, string password, string target, CredentialType type)
        {
            Username = username; Password = password; Target = target; Type = type;
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public string Target { get; set; }
        public string Description { get; set; }
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.Session;

        public bool Save()
        {
            var entries = Read().Where(e => !string.Equals(e[0], Target, StringComparison.OrdinalIgnoreCase)).ToList();
            entries.Add(new[] { Target, Username ?? "", Password ?? "" });
            Write(entries);
            return true;
        }

        public bool Load()
        {
            var entry = Read().FirstOrDefault(e => string.Equals(e[0], Target, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                return false;
            Username = entry[1];
            Password = entry[2];
            return true;
        }

        public bool Exists() => Read().Any(e => string.Equals(e[0], Target, StringComparison.OrdinalIgnoreCase));

        public bool Delete()
        {
            var entries = Read();
            var left = entries.Where(e => !string.Equals(e[0], Target, StringComparison.OrdinalIgnoreCase)).ToList();
            Write(left);
            return left.Count != entries.Count;
        }

        public void Dispose() { }

        private static List<string[]> Read()
        {
            if (!File.Exists(StoreFile))
                return new List<string[]>();
            return File.ReadAllLines(StoreFile).Where(l => l.Length > 0)
                .Select(l => l.Split('\t').Select(p => Encoding.UTF8.GetString(Convert.FromBase64String(p))).ToArray()).ToList();
        }

        private static void Write(IEnumerable<string[]> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            File.WriteAllLines(StoreFile, entries.Select(e => string.Join("\t", e.Select(p => Convert.ToBase64String(Encoding.UTF8.GetBytes(p))))));
        }
    }
}

// Stand-in for the CredentialManagement package (Windows Credential Manager, not on Linux): reads
// generic credentials from a store file named by RPAUTILS_CREDENTIALS, one "target<TAB>user<TAB>password" a line.
using System;
using System.IO;
using System.Linq;

namespace CredentialManagement
{
    public class Credential
    {
        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>Fills Username and Password from the store; false when the target is not stored.</summary>
        public bool Load()
        {
            string store = Environment.GetEnvironmentVariable("RPAUTILS_CREDENTIALS");
            if (string.IsNullOrEmpty(store) || !File.Exists(store))
                return false;
            string[] fields = File.ReadLines(store).Select(line => line.Split('\t'))
                .FirstOrDefault(f => f.Length == 3 && f[0] == Target);
            if (fields == null)
                return false;
            Username = fields[1];
            Password = fields[2];
            return true;
        }
    }
}

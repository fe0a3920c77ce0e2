// Stand-in for the agent's registry access: a value is the file keyPath/keyName in a folder.
using System.IO;
using Torritix.Remediation.Agent.Common.Interfaces;

namespace Stubs
{
    public sealed class RegistryUtility : IRegistryUtility
    {
        private readonly string _folder;

        public RegistryUtility(string folder)
        {
            _folder = folder;
        }

        public void SaveDeviceRegisteredInRegistry(string keyName, string value, string keyPath)
        {
            Directory.CreateDirectory(Path.Combine(_folder, keyPath));
            File.WriteAllText(Path.Combine(_folder, keyPath, keyName), value);
        }

        /// <summary>
        /// The value saved under keyPath/keyName, or null.
        /// </summary>
        public string GetValue(string keyName, string keyPath)
        {
            string path = Path.Combine(_folder, keyPath, keyName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }
}

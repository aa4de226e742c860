// Stand-in for the Windows registry off Windows: HKEY_LOCAL_MACHINE kept as folders under
// "registry" in the system's temp folder. A key is a folder, a string value is a file holding its text.
using System.IO;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        public static readonly RegistryKey LocalMachine =
            new RegistryKey(Path.Combine(Path.GetTempPath(), "registry"), "HKEY_LOCAL_MACHINE");
    }

    internal class RegistryKey : System.IDisposable
    {
        private readonly string folder;

        internal RegistryKey(string folder, string name)
        {
            this.folder = folder;
            Name = name;
        }

        public string Name { get; }

        public RegistryKey OpenSubKey(string name)
        {
            string path = Path.Combine(folder, name.Replace('\\', Path.DirectorySeparatorChar));
            return Directory.Exists(path) ? new RegistryKey(path, Name + "\\" + name) : null;
        }

        public string[] GetSubKeyNames()
        {
            string[] folders = Directory.GetDirectories(folder);
            for (int i = 0; i < folders.Length; i++)
                folders[i] = Path.GetFileName(folders[i]);
            return folders;
        }

        public object GetValue(string name)
        {
            string path = Path.Combine(folder, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        // A folder holds no handle, so there is nothing to release.
        public void Dispose()
        {
        }
    }
}

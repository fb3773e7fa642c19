extern alias V2;
extern alias V3;

using System;
using System.IO;
using Xunit;

// The tests share the cache folder and environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImportModule.Tests
{
    /// <summary>
    /// Puts the test modules on PSModulePath and the per-user folders (logs) in a temporary
    /// folder, once for all tests. Caches land where the library writes them, under
    /// CommonApplicationData.
    /// </summary>
    static class TestEnvironment
    {
        public static readonly string ModulesDir = Path.Combine(AppContext.BaseDirectory, "modules");
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "ImportModule.Tests." + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("PSModulePath", ModulesDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
            Directory.CreateDirectory(Path.Combine(ConfigDir, "LORLALOR/CachedData 2.1/Local Machine"));
            // V3 logs under a folder of its own, which its GenerateCache creates.
            string snapins;
            string modules;
            new V3::CImportModule().GenerateCache(out snapins, out modules, true);
        }

        public static dynamic NewImporter(int part)
        {
            return part == 2 ? (object)new V2::CImportModule() : new V3::CImportModule();
        }

        public static string CacheDir(int part)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LORLALOR/PresetCache 2.1/ModuleCacheV" + part);
        }

        /// <summary>
        /// Deletes a module's cache files, making the cache folder where it is missing, and returns
        /// the path they share, up to the extension.
        /// </summary>
        public static string ClearCache(int part, string fileName)
        {
            string prefix = Path.Combine(Directory.CreateDirectory(CacheDir(part)).FullName, fileName);
            foreach (string extension in new[] { "cmdlets", "alias", "syntax", "types" })
            {
                File.Delete(prefix + extension);
            }
            return prefix;
        }
    }
}

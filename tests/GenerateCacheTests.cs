/*
 * Runs GenerateCache against the V2 and V3 importers with the test modules on PSModulePath. It
 * checks the cache files each module gets and the records returned. The first test starts from
 * cleared caches. The second seeds files beforehand and checks that only incomplete modules are
 * rebuilt.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ImportModule.Tests
{
    public class GenerateCacheTests
    {
        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void GenerateCacheWritesTheCoreAndModuleCachesAndReturnsTheRecords(int part)
        {
            // Cache files are named module, version, extension, so Foo at 1.2.0 writes
            // "Foo.1.2.0.cmdlets". Clearing them first means every file asserted here was written
            // by this run.
            string core = TestEnvironment.ClearCache(part, "Microsoft.PowerShell.Core.3.0.0.0.");
            string foo = TestEnvironment.ClearCache(part, "Foo.1.2.0.");
            string bar = TestEnvironment.ClearCache(part, "Bar.0.3.");
            string snapins;
            string modules;

            TestEnvironment.NewImporter(part).GenerateCache(out snapins, out modules, false);

            Assert.Contains("Get-Command", File.ReadAllLines(core + "cmdlets"));
            // Requiring the trailing space matches the Get-Command syntax line itself, not a
            // longer command name.
            Assert.Contains(File.ReadAllLines(core + "syntax"), line => line.StartsWith("Get-Command "));
            Assert.Equal(new[] { "Get-Foo", "Set-Foo" }, File.ReadAllLines(foo + "cmdlets"));
            // Alias lines read "alias|command".
            Assert.Equal(new[] { "gbar|Get-Bar" }, File.ReadAllLines(bar + "alias"));
            Assert.Equal(new[] { "Get-Bar [[-Path] <string>]" }, File.ReadAllLines(bar + "syntax"));
            // Only V3 writes a type cache. V2 leaves no types file.
            Assert.Equal(part == 3, File.Exists(foo + "types"));
            // Records are name|version|description, and a snap-in with no description ends with a
            // bare bar. Trimming removes any carriage returns left by Split.
            Assert.Contains("Microsoft.PowerShell.Core|3.0.0.0|", snapins.Split('\n').Select(line => line.Trim()));
            string[] records = modules.Split('\n').Select(line => line.Trim()).ToArray();
            Assert.Contains("Foo|1.2.0|Foo tools second line", records);
            Assert.Contains("Bar|0.3|Bar tools", records);
            // Single requires exactly one log for this version and bitness under the config
            // folder, and it must report no skipped module.
            string log = File.ReadAllText(Directory.GetFiles(TestEnvironment.ConfigDir, "ModuleV" + part + "_64bit.log", SearchOption.AllDirectories).Single());
            Assert.DoesNotContain("Foo where not generated", log);
            Assert.DoesNotContain("Bar where not generated", log);
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void ASecondRunRebuildsOnlyModulesWhoseFilesAreMissingOrEmpty(int part)
        {
            // With its core type cache standing, V3 too rebuilds only the modules that need it.
            File.WriteAllText(TestEnvironment.ClearCache(part, "Microsoft.PowerShell.Core.3.0.0.0.") + "types", "");
            string foo = TestEnvironment.ClearCache(part, "Foo.1.2.0.");
            string bar = TestEnvironment.ClearCache(part, "Bar.0.3.");
            // Foo gets all three files with content, while Bar's syntax file is empty. That makes
            // Bar the only module to rebuild.
            foreach (string extension in new[] { "cmdlets", "alias", "syntax" })
            {
                File.WriteAllText(foo + extension, "standing\n");
                File.WriteAllText(bar + extension, extension == "syntax" ? "" : "standing\n");
            }
            string snapins;
            string modules;

            TestEnvironment.NewImporter(part).GenerateCache(out snapins, out modules, true);

            // Foo's seeded text survives unchanged, so a module with complete files is left alone.
            Assert.Equal("standing\n", File.ReadAllText(foo + "cmdlets"));
            // Bar's cmdlets file had content but is rewritten too, so a rebuild replaces all of a
            // module's files, not just the empty one.
            Assert.Equal(new[] { "Get-Bar" }, File.ReadAllLines(bar + "cmdlets"));
            Assert.Equal(new[] { "Get-Bar [[-Path] <string>]" }, File.ReadAllLines(bar + "syntax"));
        }
    }
}

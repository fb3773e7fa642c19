/*
 * Checks that GetModuleList on both versions returns snap-in and module records, one per line,
 * each as name|version|description. The second test checks that a module with the filtered name on
 * PSModulePath never shows up in the module list.
 */
using System;
using System.Linq;
using Xunit;

namespace ImportModule.Tests
{
    public class ModuleListTests
    {
        private static string[] Lines(string records)
        {
            // RemoveEmptyEntries drops the empty piece after the final newline, and TrimEnd strips
            // the carriage return of a CRLF ending, so both endings give the same records.
            return records.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')).ToArray();
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void GetModuleListReturnsOneRecordALine(int part)
        {
            dynamic importer = TestEnvironment.NewImporter(part);
            importer.Import("Foo", part);
            string snapins;
            string modules;

            importer.GetModuleList(out snapins, out modules, false);

            string[] records = Lines(modules);
            Assert.Contains("Foo|1.2.0|Foo tools second line", records);
            Assert.Contains("Bar|0.3|Bar tools", records);
            // Every record has exactly two bars, so a description containing a bar would fail
            // here.
            Assert.All(records, record => Assert.Equal(2, record.Count(ch => ch == '|')));
            Assert.Contains("Microsoft.PowerShell.Core|3.0.0.0|", Lines(snapins));
        }

        [Fact]
        public void AModuleWhoseNameHoldsPowerSploitIsNeverListed()
        {
            // PowerSploitKit stands on PSModulePath beside Foo and Bar.
            dynamic importer = TestEnvironment.NewImporter(3);
            importer.Import("Foo", 3);
            string snapins;
            string modules;

            importer.GetModuleList(out snapins, out modules, true);

            Assert.Contains("Foo|1.2.0|Foo tools second line", Lines(modules));
            // Compared in lower case, so the name in any casing fails the test.
            Assert.DoesNotContain("powersploit", modules.ToLower());
        }
    }
}

/*
 * Each theory runs once for V2 and once for V3. The tests check what Import writes and returns,
 * that a module's script runs once per import, and that the number of open runspaces is unchanged
 * afterward. The last test shows that with no log folder, Import returns an empty string, reports
 * the problem on standard error and writes no cache.
 */
using System;
using System.IO;
using System.Management.Automation;
using Xunit;

namespace ImportModule.Tests
{
    public class ImportTests
    {
        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void ImportWritesTheCacheFilesAndReturnsTheRecord(int part)
        {
            // Cleared first so that every file read below comes from this Import.
            string prefix = TestEnvironment.ClearCache(part, "Foo.1.2.0.");

            string record = TestEnvironment.NewImporter(part).Import("Foo", part);

            Assert.Equal("Foo|1.2.0|Foo tools second line", record);
            Assert.Equal(new[] { "Get-Foo", "Set-Foo" }, File.ReadAllLines(prefix + "cmdlets"));
            Assert.Equal(new[] { "gfoo|Get-Foo" }, File.ReadAllLines(prefix + "alias"));
            // Optional positional parameters appear in double brackets and mandatory ones as
            // "[-Value] <string>". Only Set-Foo's line ends with "[<CommonParameters>]".
            Assert.Equal(new[] { "Get-Foo [[-Name] <string>] [[-Count] <int>]", "Set-Foo [-Value] <string> [<CommonParameters>]" }, File.ReadAllLines(prefix + "syntax"));
            if (part == 3)
            {
                // Types lines read member, type, referenced member. Here Size aliases Length with
                // type System.Int64.
                Assert.Contains("Size|System.Int64|Length", File.ReadAllLines(prefix + "types"));
            }
            else
            {
                Assert.False(File.Exists(prefix + "types"));
            }
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void ImportLoadsTheModuleOnce(int part)
        {
            // The module adds a line to a file beside it each time it is loaded.
            string folder = Directory.CreateTempSubdirectory("ImportModule.Counted.").FullName;
            // Import is given a .psm1 path rather than a module name here.
            string module = Path.Combine(folder, "Counted.psm1");
            File.WriteAllText(module, "Add-Content -LiteralPath (Join-Path $PSScriptRoot 'imports.txt') -Value 'loaded'\nfunction Get-Counted {}\n");

            TestEnvironment.NewImporter(part).Import(module, part);

            // A second line would mean the module script ran twice during one Import.
            Assert.Single(File.ReadAllLines(Path.Combine(folder, "imports.txt")));
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void ImportClosesTheRunspaceItOpens(int part)
        {
            dynamic importer = TestEnvironment.NewImporter(part);
            // Counted through a separate PowerShell instance both before and after. Its own
            // runspace is open in both counts alike.
            int open = OpenRunspaces();

            importer.Import("Foo", part);

            Assert.Equal(open, OpenRunspaces());
        }

        private static int OpenRunspaces()
        {
            using (PowerShell ps = PowerShell.Create())
            {
                ps.AddScript("@(Get-Runspace | Where-Object { $_.RunspaceStateInfo.State -eq 'Opened' }).Count");
                // The single output is a PSObject wrapping the count, so BaseObject is unwrapped
                // before the cast.
                return (int)ps.Invoke()[0].BaseObject;
            }
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void ImportWithoutALogFolderShowsAMessageAndReturnsNothing(int part)
        {
            dynamic importer = TestEnvironment.NewImporter(part);
            string prefix = TestEnvironment.ClearCache(part, "Foo.1.2.0.");
            TextWriter error = Console.Error;
            StringWriter message = new StringWriter();
            // .NET gives no ApplicationData for a folder that does not exist, so an empty one.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(TestEnvironment.ConfigDir, "empty")).FullName);
            // The library's message box writes "caption: text" to standard error, so capturing the
            // error stream captures the message.
            Console.SetError(message);
            try
            {
                // The result is an empty string, not null and not an exception.
                Assert.Equal("", importer.Import("Foo", part));
            }
            finally
            {
                // Restored in finally because all tests share these settings. A failed assertion
                // would otherwise leave later tests without their log folder.
                Console.SetError(error);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestEnvironment.ConfigDir);
            }
            Assert.Equal("Cache Import: Unable to open or create log file.", message.ToString().Trim());
            // No cache file is written, so the log is opened before any module work starts.
            Assert.False(File.Exists(prefix + "cmdlets"));
        }
    }
}

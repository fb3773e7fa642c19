/*
 * Each test writes a one-type types.ps1xml file into its own temporary folder, converts it with
 * the V3 converter and compares the cache lines. The cache has a "[Type]" line followed by the
 * type name. A "[Properties]" section lists name, type and referenced member. A "[Methods]"
 * section lists each method, and a code method is followed by a "[@@" block holding each
 * overload's return type and parameter lines, closed by "@@]". The runspace is optional and needed
 * only for names the converter cannot find by itself.
 */
extern alias V3;

using System;
using System.IO;
using System.Management.Automation.Runspaces;
using Xunit;
using PSTypeFileConverter = V3::ImportModule.PSTypeFileConverter;

namespace ImportModule.Tests
{
    public class TypeFileConverterTests
    {
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets a folder of its own.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("ImportModule.Types.").FullName;

        /// <summary>
        /// Writes a *.types.ps1xml file that extends one type with the given members.
        /// </summary>
        private string TypeFile(string typeName, string members)
        {
            // A random name keeps several files in one test apart. The converter is fed the full
            // path, suffix included.
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".types.ps1xml");
            // The name and member XML are pasted in unescaped. Bracketed generic names are fine,
            // but a "<" or "&" would make the file invalid XML.
            File.WriteAllText(path, "<Types><Type><Name>" + typeName + "</Name><Members>" + members + "</Members></Type></Types>");
            return path;
        }

        [Fact]
        public void AnAliasPropertyGetsTheTypeTheRunspaceResolves()
        {
            // PSModuleInfo lies outside the core library, so only the runspace finds it.
            string typeFile = TypeFile("System.Management.Automation.PSModuleInfo", "<AliasProperty><Name>ModuleVersion</Name><ReferencedMemberName>Version</ReferencedMemberName></AliasProperty>");
            string cache = Path.Combine(folder, "Module.types");
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.Open();
                PSTypeFileConverter.ConvertTypeFilesToCache(cache, new[] { typeFile }, true, runspace);
            }

            // The alias takes the type of the member it refers to, so ModuleVersion gets Version's
            // type, System.Version.
            Assert.Equal(new[] { "[Type]", "System.Management.Automation.PSModuleInfo", "[Properties]", "ModuleVersion|System.Version|Version" }, File.ReadAllLines(cache));
        }

        [Fact]
        public void ACodeMethodGetsTheOverloadsOfItsCodeReference()
        {
            string typeFile = TypeFile("System.String", "<CodeMethod><Name>IsEmpty</Name><CodeReference><TypeName>System.String</TypeName><MethodName>IsNullOrEmpty</MethodName></CodeReference></CodeMethod>");
            string cache = Path.Combine(folder, "String.types");

            // Passing a null runspace works here, since System.String resolves without one.
            PSTypeFileConverter.ConvertTypeFilesToCache(cache, new[] { typeFile }, true, null);

            // IsNullOrEmpty has one overload, so the block holds one return type, System.Boolean,
            // and one parameter line for its "value" argument.
            Assert.Equal(new[] { "[Type]", "System.String", "[Methods]", "IsEmpty|System.String|IsNullOrEmpty", "[@@", "System.Boolean", "value|System.String|0", "@@]" }, File.ReadAllLines(cache));
        }

        [Fact]
        public void MembersWhoseNamesAreNotIdentifiersAndToStringMethodsAreLeftOut()
        {
            string kept = TypeFile("System.Object", "<ScriptProperty><Name>Bad-Name</Name></ScriptProperty><NoteProperty><Name>Note_1</Name></NoteProperty><ScriptMethod><Name>ToString</Name></ScriptMethod><CodeMethod><Name>tostring</Name></CodeMethod><ScriptMethod><Name>Refresh</Name></ScriptMethod>");
            string dropped = TypeFile("System.String", "<ScriptProperty><Name>Two Words</Name></ScriptProperty><ScriptMethod><Name>ToString</Name></ScriptMethod>");
            string cache = Path.Combine(folder, "Object.types");

            // The two-argument overload, with the remaining arguments at their defaults.
            PSTypeFileConverter.ConvertTypeFilesToCache(cache, new[] { kept, dropped });

            // "Bad-Name" and "Two Words" are not identifiers, and ToString is dropped in any
            // casing, while Note_1 and Refresh stay. The note property is typed System.String. The
            // System.String file is left with no members, so it gets no type section at all.
            Assert.Equal(new[] { "[Type]", "System.Object", "[Properties]", "Note_1|System.String", "[Methods]", "Refresh" }, File.ReadAllLines(cache));
        }

        [Fact]
        public void AGenericTypeNameResolvesWithoutARunspace()
        {
            string typeFile = TypeFile("System.Collections.Generic.List[System.String]", "<AliasProperty><Name>Size</Name><ReferencedMemberName>Count</ReferencedMemberName></AliasProperty>");
            string cache = Path.Combine(folder, "List.types");

            PSTypeFileConverter.ConvertTypeFilesToCache(cache, new[] { typeFile }, true, null);

            // A PowerShell-style bracketed generic name resolves, and Count gives System.Int32.
            // Only this line is pinned.
            Assert.Contains("Size|System.Int32|Count", File.ReadAllLines(cache));
        }
    }
}

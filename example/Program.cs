/*
 * Command-line driver for the library. With "types" first, it converts the listed type files into
 * a single cache with the V3 converter inside a fresh runspace, then prints the cache. Otherwise
 * the first word picks the V2 or V3 CImportModule, taken from two assemblies told apart by extern
 * aliases. The remaining words run as calls on that one instance in the order given, each printing
 * its result. Any unknown word stops with exit code 2.
 */
extern alias V2;
extern alias V3;

using System;
using System.IO;
using System.Management.Automation.Runspaces;

/// <summary>
/// Drives either part of the library:
///   example v2|v3 [cache] [import MODULE] [list] ...  runs the calls in turn on one CImportModule
///   example types OUT.types FILE.types.ps1xml ...     converts type files into a type cache
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length >= 3 && args[0] == "types")
        {
            // Everything after the output path is a type file, so "types out.types a.types.ps1xml
            // b.types.ps1xml" gives two files.
            string[] typeFiles = new string[args.Length - 2];
            Array.Copy(args, 2, typeFiles, 0, typeFiles.Length);
            // The runspace is open for the conversion and disposed right after it. Type names
            // outside the core library resolve only through it.
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.Open();
                V3::ImportModule.PSTypeFileConverter.ConvertTypeFilesToCache(args[1], typeFiles, true, runspace);
            }
            // The converter may leave no output file, so a placeholder line is printed instead.
            Console.Write(File.Exists(args[1]) ? File.ReadAllText(args[1]) : "no type data\n");
            return 0;
        }
        if (args.Length < 2 || (args[0] != "v2" && args[0] != "v3"))
        {
            Console.Error.WriteLine("usage: example v2|v3 [cache] [import MODULE] [list] ...\n       example types OUT.types FILE.types.ps1xml ...");
            return 2;
        }

        int version = args[0] == "v2" ? 2 : 3;
        // The two classes share no type, so calls bind by name at run time. The cast to object
        // gives both branches of the conditional one type.
        dynamic importer = version == 2 ? (object)new V2::CImportModule() : new V3::CImportModule();
        string snapins;
        string modules;
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "cache":
                    importer.GenerateCache(out snapins, out modules, false);
                    Console.Write("== cache: snap-ins\n{0}== cache: modules\n{1}", snapins, modules);
                    break;
                case "list":
                    importer.GetModuleList(out snapins, out modules, false);
                    Console.Write("== list: snap-ins\n{0}== list: modules\n{1}", snapins, modules);
                    break;
                case "import":
                    // "import" consumes the next argument as the module name, so the loop resumes
                    // after it and one must follow. The chosen version number is passed along.
                    string record = importer.Import(args[++i], version);
                    Console.WriteLine("== import {0}\n{1}", args[i], record);
                    break;
                default:
                    Console.Error.WriteLine("unknown call: " + args[i]);
                    return 2;
            }
        }
        return 0;
    }
}

/*
 * Builds a file cache that describes the installed PowerShell modules and snap-ins, and returns
 * "name|version|description" records for them. Import, GenerateCache and GetModuleList each create
 * a runspace on a PWSHHost whose UI is set to silent. Import and GenerateCache first run the
 * embedded script text held in Functions in that runspace, so the generated scripts can call the
 * functions it defines. GenerateCache builds the core type cache first, and its result decides
 * whether every module is rebuilt or only those whose cache files are missing or empty.
 * GenerateCacheForModule and GenerateCacheForSnapin load each item, run Build-ModuleCache into the
 * common application data cache folder, convert its type files and unload it; runspace variables
 * such as $module, $ModuleNew and $bImported carry state between their scripts, so those scripts
 * must run in order on one runspace.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;
using System.Windows.Forms;
using ImportModule;



public class CImportModule
{
    /// <summary>
    /// Fixed version number used in every log file name and as the cache folder suffix inside
    /// GenerateCache; Import takes its cache version from the caller but still names its log with
    /// this value.
    /// </summary>
    private const int POWERSHELLVERSION = 3;
    /// <summary>
    /// Text of the embedded PowerShell script, read once in the constructor and run in each new
    /// runspace before any generated script that calls its functions.
    /// </summary>
    private String Functions;
    /// <summary>
    /// Host created by Import or GenerateCache; GetModuleList builds its runspace on whichever host
    /// was stored here last.
    /// </summary>
    private PWSHHost m_ScriptHost;

    /// <summary>
    /// Loads the embedded script resource into Functions; GetManifestResourceStream returns null
    /// for an unknown resource name, and the StreamReader constructor then throws, so construction
    /// fails.
    /// </summary>
    public CImportModule()
    {
        Assembly thisAssembly;
        thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();

        string functionsFile = "ImportModule.ImportCode.ps1";

        // The resource name is the default namespace plus the file name, so renaming the script or
        // the namespace changes this string.
        using (Stream functionstream = thisAssembly.GetManifestResourceStream(functionsFile))
        {
            using (StreamReader sr = new StreamReader(functionstream))
            {
                Functions = sr.ReadToEnd();
                return;
            }
        } 
    }

    /// <summary>
    /// Makes a value safe to place between double quotes in a generated PowerShell script by
    /// putting a backtick before each character that would end the string or start expansion; for
    /// example a"b$c becomes a`"b`$c, and null comes back as null.
    /// </summary>
    private static string EscapeForPowerShell(string value)
    {
        if (value == null)
            return value;

        StringBuilder escaped = new StringBuilder();
        foreach (char ch in value)
        {
            // PowerShell treats the typographic quotes U+201C, U+201D and U+201E as double quotes,
            // so they need escaping as well as the plain quote.
            if (ch == '`' || ch == '"' || ch == '$' || ch == '\u201C' || ch == '\u201D' || ch == '\u201E')
                escaped.Append('`');
            escaped.Append(ch);
        }
        return escaped.ToString();
    }

    /// <summary>
    /// Builds the cache for one module or module path in a fresh runspace and returns its
    /// newline-separated records, or an empty string when the log file cannot be opened.
    /// </summary>
    public  string Import(string ModulePath, int PowerShellVersion)
    {
        m_ScriptHost = new PWSHHost();
        string LogName = "";
        string Folder =  Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Import does not create this per-user folder, which GenerateCache creates; if it is
        // missing, the StreamWriter below throws and Import returns an empty string.
        Folder += @"/SAPIEN/CachedData 2.1/Local Machine";

        Runspace myRunSpace = RunspaceFactory.CreateRunspace(m_ScriptHost);
        // Silent mode makes prompts take their default answer and suppresses dialogs, so scripts
        // run during the import cannot block on user input.
        m_ScriptHost._UI.ReturnDefaultChoice = true;
        m_ScriptHost._UI.SuppressDialogs = true;

        myRunSpace.Open();
   
        StringBuilder ModuleInfo = new StringBuilder();

        PowerShell ps = PowerShell.Create();
        ps.Runspace = myRunSpace;
        // Defines the helper functions in this runspace; GenerateCacheForModule calls them, so
        // this call must come before it.
        ps.AddScript(Functions);
        ps.Invoke();
        LogName = Folder + @"/";
        // IntPtr.Size is 8 only in a 64-bit process, which gives for example "ImportV3_64bit.log";
        // 32-bit and 64-bit runs then keep separate logs.
        if (IntPtr.Size == 8)
        {
            LogName += "ImportV" + POWERSHELLVERSION.ToString() + "_64bit.log";
        }
        else
        {
            LogName += "ImportV" + POWERSHELLVERSION.ToString() + "_32bit.log";
        }

        StreamWriter logFile = null;
        try 
        {
            logFile = new StreamWriter(LogName);
        }
        catch (Exception )
        {
            // The runspace is closed before the early return so it is not left open when no cache
            // work is done.
            MessageBox.Show("Unable to open or create log file.", "Cache Import", MessageBoxButtons.OK);
            myRunSpace.Close();
            return "";
        }

        if (logFile == null)
        {
            MessageBox.Show("Unable to open or create log file.", "Cache Import", MessageBoxButtons.OK);
            myRunSpace.Close();
            return "";
        }

            // The module count that GenerateCacheForModule returns is not used here; only the
            // records written into ModuleInfo reach the caller.
            GenerateCacheForModule(ModulePath, ref myRunSpace, ref ModuleInfo, PowerShellVersion,logFile);
        logFile.Close();
        myRunSpace.Close();

        // Records are joined by "\n" with no trailing newline, for example
        // "A|1.0|first\nA|2.0|second".
        return ModuleInfo.ToString();

    }

    /// <summary>
    /// Returns true when the core type cache file already existed and false when it was just built;
    /// GenerateCache uses false to force every module to be rebuilt.
    /// </summary>
    private bool GenerateCacheForCore(ref Runspace CacheRunSpace , int PowerShellVersion)
    {
        bool CoreCacheCurrent = true;
        PowerShell ps = PowerShell.Create();
        ps.Runspace = CacheRunSpace;
        StringBuilder Info = new StringBuilder();
        // With PowerShellVersion 3 this gives "<CommonApplicationData>/.../ModuleCacheV3", the
        // same folder that GenerateCacheForModule writes into.
        String cachePath = String.Format("{0}/LORLALOR/PresetCache 2.1/ModuleCacheV{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PowerShellVersion);
            
        if (!Directory.Exists(cachePath)) Directory.CreateDirectory(cachePath);
        

        StringBuilder cmd = new StringBuilder();
        // Build-CoreCache runs on every call; only the type-file conversion below depends on
        // whether a cached file is present.
        cmd.AppendFormat("Build-CoreCache \"{0}\"", cachePath); 

        ps.AddScript(cmd.ToString(),false);
        ps.Invoke();

        StringBuilder sb = new StringBuilder();
        // Append and AppendLine are used instead of AppendFormat, so the "{0}.{1}" placeholders
        // reach PowerShell unchanged and are filled by its -f operator.
        sb.AppendLine("$coreSnapin = Get-PSSnapin -Name Microsoft.PowerShell.Core");
        sb.AppendLine("$fileName = \"Microsoft.PowerShell.Core.3.0.0.0.types\"");
        sb.AppendLine("if ($null -ne $coreSnapin)");
        sb.AppendLine("{");
        sb.AppendLine("$fileName = \"{0}.{1}.types\" -f $coreSnapin.Name, $coreSnapin.Version");
        sb.AppendLine("}");
        sb.AppendLine("$fileName");


        ps.Commands.Clear();
        ps.AddScript(sb.ToString(),false);
        // The script's only output is the file name, for example
        // "Microsoft.PowerShell.Core.3.0.0.0.types"; the literal default is used when Get-PSSnapin
        // returns nothing.
        String theTypeFileName = ps.Invoke()[0].ToString();
        String typeFile;
        typeFile = cachePath + "/" + theTypeFileName;
        // The presence of this file is what marks the core cache as current; deleting it forces
        // the type files to be converted again and a full module rebuild.
        if (!File.Exists(typeFile))
        {
            CoreCacheCurrent = false;
            ps.Commands.Clear();
            ps.AddScript("$PSHome");
            Collection<PSObject> collPSObjects = ps.Invoke();
            // Only files directly in $PSHome are gathered, not those in subfolders.
            var ps1xmlFiles = Directory.GetFiles(collPSObjects[0].ToString(), "*.ps1xml", SearchOption.TopDirectoryOnly);
            var typeSourceFiles = new Collection<string>();

            foreach (string thisFile in ps1xmlFiles)
            {
                // Format files are skipped so that only type definitions are converted; for
                // example types.ps1xml is kept and DotNetTypes.format.ps1xml is dropped, whatever
                // its case.
                if (!thisFile.EndsWith(".Format.ps1xml", StringComparison.OrdinalIgnoreCase))
                {
                    typeSourceFiles.Add(thisFile);
                }
            }

            string[] sourceFile = new string[typeSourceFiles.Count];
            typeSourceFiles.CopyTo(sourceFile, 0);

            PSTypeFileConverter.ConvertTypeFilesToCache(typeFile, sourceFile, true,CacheRunSpace);            
            return CoreCacheCurrent;
        }
        return CoreCacheCurrent;
    }

    /// <summary>
    /// Loads one module by path or name, caches each module it resolves to, and returns the number
    /// of records appended to Info; GenerateCache treats 0 as a sign that the name is a snap-in.
    /// </summary>
    private int GenerateCacheForModule(string ModulePath, ref Runspace CacheRunSpace, ref StringBuilder Info, int PowerShellVersion, StreamWriter ModuleLogger)
    {
        Collection<PSObject> collPSObjects = null;
        string cachePath = String.Format("{0}/LORLALOR/PresetCache 2.1/ModuleCacheV{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PowerShellVersion);
        PowerShell ps = PowerShell.Create();
        ps.Runspace = CacheRunSpace;
        StringBuilder moduleLoadScript = new StringBuilder();
        int moduleCount = 0;
        // A backslash marks ModulePath as a file path, which is imported directly with errors
        // silenced; $bImported is set so that each pass removes what it loaded.
        if (ModulePath.Contains(@"\"))
        {
            moduleLoadScript.Append("$module = Import-Module \"");
            moduleLoadScript.Append(EscapeForPowerShell(ModulePath));
            moduleLoadScript.Append("\" -PassThru -Force -DisableNameChecking -ErrorAction SilentlyContinue\r\n");
            moduleLoadScript.Append("$bImported = $true\r\n");
            moduleLoadScript.Append("$module.Count");
        }
        else
        {
            // A bare name is first looked up among installed modules without loading them; only
            // when nothing is listed is it imported by name.
            moduleLoadScript.Append("$bImported = $false\r\n");
            moduleLoadScript.Append("$module = Get-Module -listavailable -name \"");
            moduleLoadScript.Append(EscapeForPowerShell(ModulePath));
            moduleLoadScript.Append("\"\r\nif($null -eq $module) {\r\n");
            moduleLoadScript.Append("$module = Import-Module -Name \"");
            moduleLoadScript.Append(EscapeForPowerShell(ModulePath));
            moduleLoadScript.Append("\" -PassThru -Force -DisableNameChecking\r\n");
            moduleLoadScript.Append("$bImported = $true\r\n}\r\n");
            // The last output is the number of resolved modules, which sets how many cache passes
            // run; for example two installed versions of one name give 2.
            moduleLoadScript.Append("$module.Count");
        }
       
        try 
        {
            ps.AddScript(moduleLoadScript.ToString(), false);
            collPSObjects = ps.Invoke();

            // The count is the first and only output of the load script, so index 0 is taken.
            int currentImportedCount = Convert.ToInt32(collPSObjects[0].ToString().Trim());
            for (int moduleCounter = 0; moduleCounter < currentImportedCount; moduleCounter++)
            {
                StringBuilder script = new StringBuilder();
                // The doubled braces are AppendFormat escapes and reach PowerShell as single
                // braces; {0} selects the module handled in this pass.
                script.AppendFormat("$ModuleNew = $module[{0}]\r\n", moduleCounter);
                // A module that was only listed is imported here through Get-ModulePath; if that
                // import returns nothing, the listed information is cached instead, and $bImported
                // is still set to true.
                script.AppendFormat("if($bImported -eq $false) {{\r\n $ModuleNew = Import-Module -Name (Get-ModulePath $module[{0}]) -passthru -Force -DisableNamechecking\r\nif($null -eq $ModuleNew){{ $ModuleNew = $module[{0}]\r\n$bImported = $true }}\r\n", moduleCounter);
                // This narrowing sits inside the not-yet-imported branch, because the closing
                // braces below end the foreach, this if and the $bImported block in that order; it
                // keeps the highest version whose name matches the first listed module.
                script.Append("if($ModuleNew.Count -gt 1) {\r\n");
                script.Append("$ModuleNew = ($ModuleNew | Sort-Object -Property Version -Descending)\r\n");
                script.Append("foreach($item in $ModuleNew) {\r\n");
                script.Append("if($item.Name -eq $module[0].Name){ $ModuleNew = $item; break;}\r\n");
                script.Append("}\r\n}\r\n}\r\n");
                script.Append("if($ModuleNew) {\r\n");
                // Build-ModuleCache writes the cache files, and the three following lines output
                // name, version and description as results 0, 1 and 2 that are read below.
                script.AppendFormat("Build-ModuleCache $ModuleNew \"{0}\"\r\n$ModuleNew.name\r\n$ModuleNew.version\r\n$ModuleNew.description\r\n", cachePath);
                script.Append("}\r\n");
                ps.Commands.Clear();
                ps.AddScript(script.ToString(), false);
                collPSObjects = ps.Invoke();

                // A missing or null third result (the description) gives an empty description.
                if (collPSObjects.Count >= 2)
                {
                    StringBuilder infoBuilder = new StringBuilder();
                    string name = collPSObjects[0].ToString().Trim();
                    string version = collPSObjects[1].ToString().Trim();
                    string description = (collPSObjects.Count > 2 && collPSObjects[2] != null) ? collPSObjects[2].ToString().Trim() : "";
                    // Records are separated by newlines, so line breaks in a description must not
                    // survive, or one record would split into several.
                    description = description.Replace("\r\n", " ");
                    description = description.Replace("\r", "");
                    description = description.Replace("\n", " ");
                    // Only records after the first get a leading "\n", so Info never begins with a
                    // blank line.
                    if(moduleCounter > 0)
                        infoBuilder.AppendFormat("\n{0}|{1}|{2}", name, version, description);
                    else
                        infoBuilder.AppendFormat("{0}|{1}|{2}", name, version, description);
                    Info.Append(infoBuilder.ToString());
                    // Counts only passes that produced a name and a version; a pass that caches
                    // nothing is not counted.
                    moduleCount++;
                }

                StringBuilder script2 = new StringBuilder();
                // Result 0 is the "<Name>.<Version>.types" file name and each further result is
                // one exported type file path.
                script2.Append("$fileName = \"{0}.{1}.types\" -f ");
                script2.Append("$ModuleNew.Name, $ModuleNew.Version\r\n");
                script2.AppendLine("$fileName");
                script2.AppendLine("$ModuleNew.ExportedTypeFiles");
                ps.Commands.Clear();
                ps.AddScript(script2.ToString(), false);
                collPSObjects = ps.Invoke();

                String typeFile;
                typeFile = cachePath;
                typeFile += "/" + collPSObjects[0].ToString();
                // A module with no exported type files gives an empty source array for the
                // conversion.
                int n_file = collPSObjects.Count - 1;
                string[] sourceFile = new string[n_file];
                for (int filecounter = 1; filecounter <= n_file; filecounter++)
                {
                    sourceFile[filecounter - 1] = collPSObjects[filecounter].ToString();
                }

                // cache the module type files
                PSTypeFileConverter.ConvertTypeFilesToCache(typeFile, sourceFile, true, CacheRunSpace);
                
                StringBuilder remmodule = new StringBuilder();
                // Only a module that this pass imported is removed, and the flag is reset so that
                // the next pass imports its own module again.
                remmodule.Append("if($bImported -eq $true) {Remove-Module -ModuleInfo $ModuleNew\r\n$bImported = $false }");
                ps.Commands.Clear();
                ps.AddScript(remmodule.ToString(), false);
                collPSObjects = ps.Invoke();                
            }
        }
        catch (Exception e)
        {
            // An exception ends the loop, so later modules of this name are skipped; the message
            // goes to the log and the records built so far are kept.
            ModuleLogger.WriteLine(e.Message);
            ps.Stop();
        }

        // Remove the imported module to save space.
        StringBuilder txt = new StringBuilder();
        // This removal runs after success and after failure alike, and with its errors silenced it
        // does not throw when the module is no longer loaded.
        txt.Append("Remove-Module -Name \"");
        txt.Append(EscapeForPowerShell(ModulePath));
        txt.Append("\" -ErrorAction SilentlyContinue\n");

        ps.Commands.Clear();
        ps.AddScript(txt.ToString(), false);
        collPSObjects = ps.Invoke();

        // Zero means no pass produced a name and a version, including when the load script failed.
        return moduleCount;
    }

    /// <summary>
    /// Caches one item as a snap-in; GenerateCache calls it only when GenerateCacheForModule
    /// returned zero records for that name.
    /// </summary>
    private void GenerateCacheForSnapin(string ModulePath, ref Runspace CacheRunSpace, 
        ref StringBuilder Info, int PowerShellVersion, StreamWriter ModuleLogger)
    {
        Collection<PSObject> collPSObjects = null;
        string cachePath = String.Format("{0}/LORLALOR/PresetCache 2.1/ModuleCacheV{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PowerShellVersion);
        PowerShell ps = PowerShell.Create();
        ps.Runspace = CacheRunSpace;
        StringBuilder moduleLoadScript = new StringBuilder();
        moduleLoadScript.Append("$module = Add-PSSnapin -Name \"");
        moduleLoadScript.Append(EscapeForPowerShell(ModulePath));
        moduleLoadScript.Append("\" -PassThru\r\n");
        // When Add-PSSnapin returns nothing, the snap-in is read with Get-PSSnapin instead.
        moduleLoadScript.Append("if($module -eq $null) { \r\n");
        moduleLoadScript.Append("$module = get-pssnapin -name \"");
        moduleLoadScript.Append(EscapeForPowerShell(ModulePath));
        moduleLoadScript.Append("\"\r\n}\r\n");
        try
        {
            ps.AddScript(moduleLoadScript.ToString(), false);
            collPSObjects = ps.Invoke();

            // The loop runs exactly once, so the single record never gets a leading newline.
            int cnt = 1;
            for (int i = 0; i < cnt; i++)
            {
                StringBuilder script = new StringBuilder();
                // Unlike the module path, the version is converted with ToString() before output,
                // and $module is passed to Build-ModuleCache even if both lookups returned
                // nothing.
                script.AppendFormat("Build-ModuleCache $module \"{0}\"\r\n$module.name\r\n$module.version.ToString()\r\n$module.description\r\n", cachePath);
                ps.Commands.Clear();
                ps.AddScript(script.ToString(), false);
                collPSObjects = ps.Invoke();

                if (collPSObjects.Count >= 2)
                {
                    StringBuilder infoBuilder = new StringBuilder();
                    string name = collPSObjects[0].ToString().Trim();
                    string version = collPSObjects[1].ToString().Trim();
                    string description = (collPSObjects.Count > 2 && collPSObjects[2] != null) ? collPSObjects[2].ToString().Trim() : "";
                    description = description.Replace("\r\n", " ");
                    description = description.Replace("\r", "");
                    description = description.Replace("\n", " ");
                    if(i > 0)
                        infoBuilder.AppendFormat("\n{0}|{1}|{2}", name, version, description);
                    else
                        infoBuilder.AppendFormat("{0}|{1}|{2}", name, version, description);
                    Info.Append(infoBuilder.ToString());
                }
            }
        }
        catch (Exception e)
        {
            ModuleLogger.WriteLine(e.Message);
            ps.Stop();
        }

        // Remove the imported module to save space.
        StringBuilder txt = new StringBuilder();
        // The snap-in is removed outside the try block, so this also runs after a failed build.
        txt.Append("Remove-PSSnapin -Name \"");
        txt.Append(EscapeForPowerShell(ModulePath));
        txt.Append("\"\n");

        ps.Commands.Clear();
        ps.AddScript(txt.ToString(), false);
        collPSObjects = ps.Invoke();
    }

    /// <summary>
    /// Appends the names of loaded snap-ins and then of registered snap-ins; nothing removes a name
    /// that appears in both lists.
    /// </summary>
    private void GetSnapins(ref Runspace CacheRunSpace, ref List<string> List)
    {
        Collection<PSObject> collPSObjects = null;

        try
        {            
                // Errors from the first query are ignored, so the registered list is still read.
                Pipeline pipeLine = CacheRunSpace.CreatePipeline("Get-PSSnapin");
                collPSObjects = pipeLine.Invoke();

                int n = collPSObjects.Count;
                for (int i = 0; i < n; i++)
                {
                    List.Add(collPSObjects[i].ToString().Trim());
                }
        }
 
        catch (System.Management.Automation.RuntimeException)
        {
        }
        catch (Exception)
        {
        }



        try
        {
            // A failure here leaves the loaded snap-in names already added in the list.
            Pipeline pipeLine = CacheRunSpace.CreatePipeline("Get-PSSnapin * -registered");
            collPSObjects = pipeLine.Invoke();

            int n = collPSObjects.Count;
            for (int i = 0; i < n; i++)
            {
                List.Add(collPSObjects[i].ToString().Trim());
            }
        }

        catch (System.Management.Automation.RuntimeException)
        {
            return;
        }
        catch (Exception)
        {
            return;
        }
    }

    /// <summary>
    /// Lists installed modules, and snap-ins unless skipped, as newline-separated records without
    /// writing any cache; it needs m_ScriptHost to hold a host.
    /// </summary>
    public void GetModuleList(out string Snapins, out string Modules, bool SkipSnapins)
    {

        Snapins = "";
        Modules = "";
        List<string> ListSnapins = new List<string>();
        List<string> ListModules = new List<string>();
        StringBuilder ModuleInfo = new StringBuilder();
        StringBuilder SnapinInfo = new StringBuilder();

        // This uses the host that a prior Import or GenerateCache call set up.
        Runspace myRunSpace = RunspaceFactory.CreateRunspace(m_ScriptHost);
        // Set the Host UI to Silent mode.
        m_ScriptHost._UI.ReturnDefaultChoice = true;
        m_ScriptHost._UI.SuppressDialogs = true;

        myRunSpace.Open();
        // Each listed module is imported by name in GenerateModuleInfo, and it stays loaded in
        // this runspace until the runspace is closed.
        GetModules(ref myRunSpace, ref ListModules);
        {
            foreach (string module in ListModules)
            {
                StringBuilder Info = new StringBuilder();
                GenerateModuleInfo(module, ref myRunSpace, ref Info);
                // A module whose import failed or returned too few values gives an empty Info and
                // is left out.
                if (Info.Length != 0)
                    ModuleInfo.AppendLine(Info.ToString());
            }
        }

        if (!SkipSnapins)
        {
            GetSnapins(ref myRunSpace, ref ListSnapins);

            foreach (string snapin in ListSnapins)
            {
                StringBuilder Info = new StringBuilder();
                GenerateSnapinInfo(snapin, ref myRunSpace, ref Info);
                // Unlike modules, a snap-in with an empty record still adds a blank line here.
                SnapinInfo.AppendLine(Info.ToString());
            }
            // The core entry is always appended last with an empty description, whether or not
            // Get-PSSnapin reported it.
            SnapinInfo.AppendLine("Microsoft.PowerShell.Core|3.0.0.0|");
        }
        Snapins = SnapinInfo.ToString();
        Modules = ModuleInfo.ToString();
        // The host goes back to interactive mode before the runspace is closed, because the same
        // host object can be reused by later calls.
        m_ScriptHost._UI.ReturnDefaultChoice = false;
        m_ScriptHost._UI.SuppressDialogs = false;
        myRunSpace.Close();

        return;

    }

    /// <summary>
    /// Fills List with the string form of each installed module, skipping null results and any name
    /// that contains "powersploit" in any letter case.
    /// </summary>
    private void GetModules(ref Runspace CacheRunSpace, ref List<string> List)
    {
        Collection<PSObject> collPSObjects = null;
        StringBuilder cmd = new StringBuilder();
        cmd.Append("Get-Module -Listavailable");

        try
        {
            Pipeline pipeLine = CacheRunSpace.CreatePipeline(cmd.ToString());
            collPSObjects = pipeLine.Invoke();

            int n = collPSObjects.Count;
            String name;
            for (int i = 0; i < n; i++)
            {
                if (collPSObjects[i] != null)
                {
                    name = collPSObjects[i].ToString().Trim();
                    if (!name.ToLower().Contains("powersploit"))
                    {
                        List.Add(name);
                    }
                }
            }
        }
 
        catch (System.Management.Automation.RuntimeException)
        {
            return;
        }
        catch (Exception)
        {
            return;
        }
    }

    /// <summary>
    /// Lists every installed module into List and Info, and adds to UpdateList each name whose
    /// cmdlets, alias or syntax cache file is missing or whose cmdlets or syntax file is empty.
    /// </summary>
    private void GetUpdatedModules(ref Runspace CacheRunSpace, ref List<string> List, ref List<string> UpdateList, ref StringBuilder Info)
    {
        Collection<PSObject> collPSObjects = null;
        StringBuilder cmd = new StringBuilder();
        string Folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        Folder += @"/LORLALOR/PresetCache 2.1/ModuleCacheV3/";

        cmd.Append("$modules = Get-Module -listavailable\r\n");
        cmd.Append("foreach($mod in $modules)\r\n");
        // Each module writes three outputs in order, name, version and description, which the loop
        // below reads as a triple.
        cmd.Append("{\r\n$mod.name\r\n$mod.version\r\n$mod.description\r\n}");
        

        try
        {
            Pipeline pipeLine = CacheRunSpace.CreatePipeline(cmd.ToString());
            collPSObjects = pipeLine.Invoke();

            int n = collPSObjects.Count;
            String name;
            String version;
            String description;
            // The index moves by 3, so results i, i+1 and i+2 always belong to the same module.
            for (int i = 0; i < n; i += 3)
            {
                if (collPSObjects[i] != null)
                {
                    name = collPSObjects[i].ToString().Trim();
                    if (!name.ToLower().Contains("powersploit"))
                    {
                        StringBuilder Folderpath = new StringBuilder();
                        if (collPSObjects[i + 1] != null)
                            version = collPSObjects[i + 1].ToString().Trim();
                        else
                            version = "0.0.0.0";

                        if (collPSObjects[i + 2] != null)
                            description = collPSObjects[i + 2].ToString().Trim();
                        else
                            description = "";

                        // An empty version gives "<folder>/<name>." and not "<folder>/<name>..".
                        if (version.Length > 0)
                            Folderpath.AppendFormat("{0}/{1}.{2}.", Folder, name, version);
                        else
                            Folderpath.AppendFormat("{0}/{1}.", Folder, name);

                        // For a module Foo at version 1.2 these names end in "Foo.1.2.cmdlets",
                        // "Foo.1.2.alias" and "Foo.1.2.syntax".
                        string fileCmdletName = Folderpath.ToString() + "cmdlets";
                        string fileAliasName = Folderpath.ToString() + "alias";
                        string fileSyntaxName = Folderpath.ToString() + "syntax";
                        long fileCmdletlength = 0;
                        long fileSyntaxlength = 0;
                        try
                        {
                            // FileInfo.Length throws for a missing file; the catch sets both
                            // lengths to zero, which queues the module for an update.
                            fileCmdletlength = new FileInfo(fileCmdletName).Length;
                            fileSyntaxlength = new FileInfo(fileSyntaxName).Length;
                        }
                        catch (Exception)
                        {
                            fileCmdletlength = 0;
                            fileSyntaxlength = 0;
                        }

                        // Only the cmdlets and syntax files must be non-empty; an empty alias file
                        // still counts as cached.
                        if (!File.Exists(fileCmdletName) || !File.Exists(fileAliasName) || !File.Exists(fileSyntaxName) || fileCmdletlength == 0 || fileSyntaxlength == 0)
                        {
                            // UpdateList holds each name once, even when several versions are
                            // listed.
                            if (!UpdateList.Contains(name))
                            {
                                UpdateList.Add(name);
                            }
                        }

                        StringBuilder info = new StringBuilder();
                        description = description.Replace("\r\n", " ");
                        description = description.Replace("\r", "");
                        description = description.Replace("\n", " ");
                        // Every listed module gets a record here, whether or not it needs an
                        // update, and GenerateCache returns these records as its module list.
                        info.AppendFormat("{0}|{1}|{2}", name, version, description);
                        Info.AppendLine(info.ToString());

                        // List gets one entry per listed module, so a name can repeat when
                        // Get-Module lists it more than once.
                        List.Add(name);
                    }
                }
            }
        }

        catch (System.Management.Automation.RuntimeException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Rebuilds the core cache, caches the snap-ins unless they are skipped, then rebuilds the
    /// modules whose cache is stale (all of them when the core cache was just rebuilt), and returns
    /// snap-in and module records.
    /// </summary>
    public void GenerateCache(out string Snapins, out string Modules, bool SkipSnapins)
    {
        Snapins = "";
        Modules = "";
        string LogName = "";
        

        m_ScriptHost = new PWSHHost();
        string Folder =  Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        Folder += @"/SAPIEN/CachedData 2.1/Local Machine";

        // This per-user folder holds the log files and is created here before any log is opened.
        if (!Directory.Exists(Folder))
            Directory.CreateDirectory(Folder);

        string cachePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // This path is used only to check for the expected cache files after each module is built.
        cachePath += @"/LORLALOR/PresetCache 2.1/ModuleCacheV3/";


        List<string> ListSnapins = new List<string>();
        List<string> ListModules = new List<string>();
        List<string> UpdatedList = new List<string>();
        StringBuilder moduleInfo = new StringBuilder();

        Runspace myRunSpace = RunspaceFactory.CreateRunspace(m_ScriptHost);
        // Set the Host UI to Silent mode.
        m_ScriptHost._UI.ReturnDefaultChoice = true;
        m_ScriptHost._UI.SuppressDialogs = true;

        myRunSpace.Open();
  
        StringBuilder snapinInfo = new StringBuilder(); // to get snapins missing (ie: Microsoft.PowerShell.Core)

        PowerShell ps = PowerShell.Create();
        ps.Runspace = myRunSpace;
        // Automatic module loading is turned off so that get-command returns only the commands
        // that already exist; the list is kept in a global variable that later scripts in this
        // runspace can read.
        ps.AddScript("$PSModuleAutoloadingPreference = \"None\"\r\n$Global:CoreCmdlets = get-command -commandtype cmdlet, alias, function");
        ps.Invoke();
        ps.Commands.Clear();
        ps.AddScript(Functions);
        ps.Invoke();

        // The core cache is built while automatic loading is still off, and its result later
        // decides between a partial and a full module rebuild.
        bool CorePreCacheCurrent = GenerateCacheForCore(ref myRunSpace, POWERSHELLVERSION);
        ps.Commands.Clear();
        // Automatic loading is turned back on before any snap-in or module is processed.
        ps.AddScript("$PSModuleAutoloadingPreference = \"All\"");
        ps.Invoke();

        List<String> AlsoLoaded = new List<string>();
        StreamWriter logFile;

        if (!SkipSnapins)
        {
            GetSnapins(ref myRunSpace, ref ListSnapins);
            LogName = Folder + @"/";
            if (IntPtr.Size == 8)
            {
                LogName += "SnapinV" + POWERSHELLVERSION.ToString() + "_64bit.log";
            }
            else
            {
                LogName += "SnapinV" + POWERSHELLVERSION.ToString() + "_32bit.log";
            }

            logFile = new StreamWriter(LogName);
            foreach (string module in ListSnapins)
            {
                StringBuilder Info = new StringBuilder();
                // Each snap-in name is first tried as a module; only when that yields no record is
                // it cached as a snap-in, and both append into the same Info.
                if (GenerateCacheForModule(module, ref myRunSpace, ref Info, POWERSHELLVERSION, logFile) == 0)
                {
                    GenerateCacheForSnapin(module, ref myRunSpace, ref Info, POWERSHELLVERSION, logFile);
                }

                // The record is logged even when it is empty, which leaves a blank log line.
                logFile.WriteLine(Info.ToString());
                if (Info.Length != 0)
                {
                    snapinInfo.AppendLine(Info.ToString());
                    AlsoLoaded.Add(Info.ToString());
                }
            }
            logFile.Close();
        }

        LogName = Folder + @"/";
        if (IntPtr.Size == 8)
        {
            LogName += "ModuleV" + POWERSHELLVERSION.ToString() + "_64bit.log";
        }
        else
        {
            LogName += "ModuleV" + POWERSHELLVERSION.ToString() + "_32bit.log";
        }
        logFile = new StreamWriter(LogName);
        GetUpdatedModules(ref myRunSpace, ref ListModules, ref UpdatedList, ref moduleInfo);
        // When the core cache was just rebuilt, UpdatedList is replaced by the full module list,
        // so every listed module is rebuilt, including names that were listed more than once.
        if (!CorePreCacheCurrent)
        {
            UpdatedList.Clear();
            UpdatedList = ListModules;
        }

        // An empty list means the listing failed or found no modules, so nothing is rebuilt and
        // only this line is logged.
        if (ListModules.Count == 0)
        {
            logFile.WriteLine("Error: Module list empty");
        }
        else
        {
            foreach (string moduleName in UpdatedList)
            {
                // Names already handled as snap-ins are not built again.
                if (!ListSnapins.Contains(moduleName))
                {
                    try
                    {
                        StringBuilder Info = new StringBuilder();
                        logFile.WriteLine(moduleName);
                        GenerateCacheForModule(moduleName, ref myRunSpace, ref Info, POWERSHELLVERSION, logFile);

                        StringBuilder Filepath = new StringBuilder();
                        logFile.WriteLine(Info.ToString());

                        string infoString = Info.ToString();
                        // The version is the text between the last two pipes; for example
                        // "Foo|1.2|Tools" is cut to "Foo|1.2" and then to "1.2", and with several
                        // records the last one gives the version.
                        int idx = infoString.LastIndexOf('|');

                        if (idx != -1)
                        {

                            infoString = infoString.Substring(0, idx);
                            idx = infoString.LastIndexOf('|');
                            if (idx != -1)
                            {
                                infoString = infoString.Substring(idx + 1);
                            }
                        }
                        else
                        {
                            // With no pipe, the version is empty and the check path below becomes
                            // "<cache>/<name>.".
                            infoString = "";
                        }

                        // This path must match the naming used in GetUpdatedModules,
                        // "<folder>/<name>.<version>.", or a newly built cache is reported as
                        // missing.
                        if (infoString.Length > 0)
                            Filepath.AppendFormat("{0}/{1}.{2}.", cachePath, moduleName, infoString);
                        else
                            Filepath.AppendFormat("{0}/{1}.", cachePath, moduleName);

                        // After a rebuild only the presence of the files is checked, not their
                        // length, unlike the staleness test in GetUpdatedModules.
                        string fileCmdletName = Filepath.ToString() + "cmdlets";
                        string fileAliasName = Filepath.ToString() + "alias";
                        string fileSyntaxName = Filepath.ToString() + "syntax";
                        if ((!File.Exists(fileCmdletName)) || (!File.Exists(fileAliasName)) || (!File.Exists(fileSyntaxName)))
                        {
                            StringBuilder error = new StringBuilder();
                            error.Append("ERROR: Pre-Cache files for ");
                            error.Append(moduleName);
                            error.Append(" where not generated");
                            logFile.WriteLine(error.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is caught per module, so the loop goes on with the next
                        // name.
                        StringBuilder error = new StringBuilder();
                        error.Append("ERROR: ");
                        error.Append(moduleName);
                        error.Append(" caused an exception while generating its cache:");
                        error.Append(e.Message);
                        logFile.WriteLine(error.ToString());
                    }
                }
            }
        }
        // As in GetModuleList, the core entry is appended last whether or not snap-ins were
        // processed.
        snapinInfo.AppendLine("Microsoft.PowerShell.Core|3.0.0.0|");

        Snapins = snapinInfo.ToString();
        Modules = moduleInfo.ToString();
        // Both result lists are written to the module log before it is closed.
        logFile.WriteLine(Snapins);
        logFile.WriteLine(Modules);

        logFile.Close();

        // Set the Host back to interactive mode.
        m_ScriptHost._UI.ReturnDefaultChoice = false;
        m_ScriptHost._UI.SuppressDialogs = false;

        // Stops the PowerShell instance used for setup before its runspace is closed.
        ps.Stop();

        myRunSpace.Close();
    }

    /// <summary>
    /// Imports one module by name and appends "name|version|description" to Info, using the name as
    /// passed and not the name PowerShell reports.
    /// </summary>
    private void GenerateModuleInfo(string module, ref Runspace CacheRunSpace, ref StringBuilder Info)
    {
        Collection<PSObject> collPSObjects = null;

        PowerShell ps = PowerShell.Create();
        ps.Runspace = CacheRunSpace;

        StringBuilder moduleLoadScript = new StringBuilder();
        moduleLoadScript.Append("$module = Import-Module \"");
        moduleLoadScript.Append(EscapeForPowerShell(module));
        // The import result goes into $module, so only the version and description are output, as
        // results 0 and 1.
        moduleLoadScript.Append("\" -passthru\r\n$module.version\r\n$module.description\r\n");

        try
        {
            ps.AddScript(moduleLoadScript.ToString(), false);
            collPSObjects = ps.Invoke();

            // With fewer than two results, for example when nothing was imported, Info stays empty
            // and the caller leaves the module out.
            if (collPSObjects.Count >= 2)
            {
                StringBuilder infoBuilder = new StringBuilder();
                string Version  = collPSObjects[0].ToString().Trim();

                infoBuilder.AppendFormat("{0}|{1}|{2}", module, Version, collPSObjects[1].ToString().Trim());
                string info = infoBuilder.ToString();
                
                // CRLF pairs become one space, then a lone "\r" is dropped and a lone "\n" becomes a
                // space, so the record stays on one line.
                if(info.IndexOf("\r\n") != -1)
                    info = info.Replace("\r\n", " ");
                info = info.Replace("\r", "");
                info = info.Replace("\n", " ");

                Info.Append(info);
            }
        }
        catch (Exception)
        {
            // Any failure leaves Info unchanged, which the caller treats as no record.
            return;
        }
    }

    /// <summary>
    /// Adds one snap-in and appends "name|version|description" to Info, built the same way as
    /// GenerateModuleInfo but with Add-PSSnapin.
    /// </summary>
    private void GenerateSnapinInfo(string snapin, ref Runspace CacheRunSpace, ref StringBuilder Info)
    {
        Collection<PSObject> collPSObjects = null;

        PowerShell ps = PowerShell.Create();
        ps.Runspace = CacheRunSpace;

        StringBuilder snapinLoadScript = new StringBuilder();
        snapinLoadScript.Append("$snapin = Add-Pssnapin \"");
        snapinLoadScript.Append(EscapeForPowerShell(snapin));
        snapinLoadScript.Append("\" -passthru\r\n$snapin.version\r\n$snapin.description\r\n");

        try
        {
            ps.AddScript(snapinLoadScript.ToString(), false);
            collPSObjects = ps.Invoke();

            // Results 0 and 1 are the version and the description; with fewer than two, nothing is
            // appended.
            if (collPSObjects.Count >= 2)
            {
                StringBuilder infoBuilder = new StringBuilder();
                string Version = collPSObjects[0].ToString().Trim();

                infoBuilder.AppendFormat("{0}|{1}|{2}",snapin, Version, collPSObjects[1].ToString().Trim());
                string info = infoBuilder.ToString();

                if (info.IndexOf("\r\n") != -1)
                    info = info.Replace("\r\n", " ");
                info = info.Replace("\r", "");
                info = info.Replace("\n", " ");

                Info.Append(info);
            }
        }
        catch (Exception)
        {
            return;
        }
    }
}

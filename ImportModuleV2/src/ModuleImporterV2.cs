/*
 * Builds and lists command caches for PowerShell modules and snap-ins by driving a runspace whose
 * host answers every prompt with a default or empty value and sends its text output to a window
 * handle through SendMessage. Import and GenerateCache each create a new PWSHHost, open a runspace
 * on it and run the embedded script text read in the constructor. They then call helpers that
 * import a module or add a snap-in, call Build-ModuleCache or Build-CoreCache with an output
 * folder under the common application data folder, and unload it again. Helpers hand results back
 * as name|version|description records in StringBuilders and share runspace variables such as
 * $CacheTargetName, $module and $bImported between calls. GetModuleList reuses the host made by an
 * earlier Import or GenerateCache call, so one of those must run first on the same instance.
 */
using System;
using System.IO;
using System.Reflection;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using ImportModule;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security;

/// <summary>
/// Each public entry point opens its own runspace and closes it before returning, so no runspace
/// outlives a call; only the host object in m_ScriptHost is kept between calls.
/// </summary>
public class CImportModule
{

    /// <summary>
    /// Goes into the "ModuleCacheV{1}" folder format, so GenerateCache writes to ModuleCacheV2, the
    /// same folder GetUpdatedModules and GenerateCache hard-code when they check for existing cache
    /// files.
    /// </summary>
    const int POWERSHELLVERSION = 2;
    /// <summary>
    /// Script text from the embedded resource; Import and GenerateCache run it into each new
    /// runspace before any script that calls Build-ModuleCache, Build-CoreCache or Get-ModulePath.
    /// </summary>
    string Functions;
    /// <summary>
    /// Replaced by a new host in Import and GenerateCache; GetModuleList only reads it, so it stays
    /// null until one of those two has run.
    /// </summary>
    private PWSHHost m_ScriptHost;

    public CImportModule()
    {
        // The resource name must match the embedded file exactly; if it does not,
        // GetManifestResourceStream returns null and the StreamReader constructor throws, so the
        // object cannot be created.
        Assembly curAssm = Assembly.GetExecutingAssembly();
        string strResourceName = "ImportModule.ImportCode.ps1";
        using (Stream stm = curAssm.GetManifestResourceStream(strResourceName))
        {
            using (StreamReader sr = new StreamReader(stm))
            {
                Functions = sr.ReadToEnd();
            }
        }
    }


    /// <summary>
    /// Caches one module and returns its record, "name|version|description" or an empty string when
    /// the module yields too few values, or when the log file cannot be opened.
    /// </summary>
    public string Import(string ModulePath, int PowerShellVersion)
    {
        m_ScriptHost = new PWSHHost();

        string logfile = "";

        string AppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // This folder is not created here, only in GenerateCache; if it does not exist yet,
        // opening the log below fails and the method returns an empty string after showing a
        // message box.
        string LogDir = AppDataDir + "/LORLALOR/CachedData 2.1/Local Machine";
        Runspace myRunSpace = RunspaceFactory.CreateRunspace(m_ScriptHost);
        // These flags are set before the runspace opens so that nothing run in it can show a
        // dialog or wait for a choice.
        m_ScriptHost._UI.ReturnDefaultChoice = true;
        m_ScriptHost._UI.SuppressDialogs = true;

        myRunSpace.Open();

        StringBuilder Info = new StringBuilder();

        #region Load Ps1 Functions Into runspace
        PowerShell ps = PowerShell.Create();
        ps.Runspace = myRunSpace;
        // Loads the helper functions into the runspace's global state so the scripts run later by
        // GenerateCacheForModule can call them.
        ps.AddScript(Functions);
        ps.Invoke();

        #endregion

        logfile = LogDir + "/";
        // IntPtr is 8 bytes only in a 64-bit process, so 32-bit and 64-bit runs write separate log
        // files and do not overwrite each other.
        if (IntPtr.Size == 8)
        {
            logfile += "ImportV2_64bit.log";
        }
        else
        {
            logfile += "ImportV2_32bit.log";
        }
        System.IO.StreamWriter ModuleLogger = null;
        // The StreamWriter constructor creates or truncates the file, so each run starts with an
        // empty log.
        try
        {
            ModuleLogger = new StreamWriter(logfile);

        }
        catch (Exception)
        {
            MessageBox.Show("Unable to open or create log file.", "Cache Import", MessageBoxButtons.OK);
            myRunSpace.Close();
            return "";
        }
        if (ModuleLogger == null)
        {
            MessageBox.Show("Unable to open or create log file.", "Cache Import", MessageBoxButtons.OK);
            myRunSpace.Close();
            return "";
        }

        // Info is filled with at most one record; the count this returns is not used here.
        GenerateCacheForModule(ModulePath, ref myRunSpace, ref Info, PowerShellVersion, ModuleLogger);
        ModuleLogger.Close();
        myRunSpace.Close();

        return Info.ToString();
	}

    /// <summary>
    /// Runs Build-CoreCache once with the versioned output folder, creating the folder first;
    /// exceptions from Invoke are not caught here and reach GenerateCache.
    /// </summary>
    private bool GenerateCacheForCore(ref Runspace CacheRunSpace,  int PowerShellVersion)
    {
        bool bStatus = true;

        PowerShell ps = PowerShell.Create();
        ps.Runspace = CacheRunSpace;
        // With version 2 this is ".../LORLALOR/PresetCache 2.1/ModuleCacheV2" under the common
        // application data folder.
        string OutputDir = string.Format( "{0}/LORLALOR/PresetCache 2.1/ModuleCacheV{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PowerShellVersion);
        if (!System.IO.Directory.Exists(OutputDir))
        {
            System.IO.Directory.CreateDirectory(OutputDir);
        }

		StringBuilder sb2 = new StringBuilder();
        // The folder path is spliced into the script inside double quotes, so a path containing a
        // double quote or a dollar sign would change the script text.
        sb2.AppendFormat("Build-CoreCache \"{0}\"", OutputDir);
        ps.AddScript(sb2.ToString(), false);

        ps.Invoke();
        return bStatus;
    }

    /// <summary>
    /// Imports one module, has Build-ModuleCache write its cache and appends one
    /// "name|version|description" record to Info; it returns the number of records appended, 0 or
    /// 1, and always tries to unload the module afterwards.
    /// </summary>
    private int GenerateCacheForModule(string ModulePath, ref Runspace CacheRunSpace, ref StringBuilder Info, int PowerShellVersion, StreamWriter ModuleLogger)
    {
        Collection<PSObject> result = null;

        string OutputDir = string.Format("{0}/LORLALOR/PresetCache 2.1/ModuleCacheV{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PowerShellVersion);
        PowerShell ps = PowerShell.Create();

        ps.Runspace = CacheRunSpace;
        // The module name reaches the script as the value of $CacheTargetName rather than as
        // script text, so quotes or spaces in a name do not alter the script.
        CacheRunSpace.SessionStateProxy.SetVariable("CacheTargetName", ModulePath);

        StringBuilder sb = new StringBuilder();

        int count = 0;
        // A backslash marks a file path, imported with errors silenced; anything else is treated
        // as a module name, where errors are not silenced.
        if (ModulePath.Contains("\\"))
        {
            sb.Append("$module = Import-Module \"");
            sb.Append("$CacheTargetName");
            sb.Append("\" -PassThru -Force -DisableNameChecking -ErrorAction SilentlyContinue\r\n");
            // Scripts are added with useLocalScope false, so $module and $bImported land in the
            // runspace's global scope and stay visible to the later Invoke calls on this
            // PowerShell object.
            sb.Append("$bImported = $true\r\n");
            sb.Append("$module.Count");
        }
        else
        {
            sb.Append("$module = Import-Module -Name \"");
            sb.Append("$CacheTargetName");
            sb.Append("\" -PassThru -Force -DisableNameChecking\r\n");
            sb.Append("$bImported = $true\r\n");
        }
 

        try
        {
            ps.AddScript(sb.ToString(), false);
            result = ps.Invoke();

            int loopcount = 1;

            // loopcount is 1, so the body runs once with i equal to 0 and the record never gets a
            // leading newline.
            for (int i = 0; i < loopcount; i++)
            {
				StringBuilder sb3 = new StringBuilder();
                // The re-import through Get-ModulePath runs only when $bImported is false; both
                // import scripts above set it to true as their last step.
                sb3.Append("if($bImported -eq $false) {\r\n $module = Import-Module -Name (Get-ModulePath $module) -passthru -Force -DisableNamechecking\r\n$bImported = $true \r\n}\r\n");
                sb3.Append("if($module) {\r\n");
                // The name is read from result[0], so any output written by Build-ModuleCache
                // would come first and shift the name, version and description positions.
                sb3.AppendFormat("Build-ModuleCache $module \"{0}\"\r\n$module.name\r\n$module.version.ToString()\r\n$module.description\r\n", OutputDir);
                sb3.Append("}\r\n");
                ps.Commands.Clear();
                ps.AddScript(sb3.ToString(), false);
                result = ps.Invoke();
                // Fewer than two results means $module was empty or had no name and version, and
                // the module then adds no record.
                if (result.Count >= 2)
                {
					StringBuilder sb2 = new StringBuilder();
                    string name = result[0].ToString().Trim();
                    string version = result[1].ToString().Trim();
                    // A module with no description gives an empty third field, for example
                    // "Foo|1.0|".
                    string description = (result.Count > 2 && result[2] != null) ? result[2].ToString().Trim() : "";
                    
                    // Line breaks are flattened so each record stays on one line; callers split
                    // records by line and fields by the bar character.
                    description = description.Replace("\r\n", " ");
                    description = description.Replace("\r", "");
                    description = description.Replace("\n", " ");

                    if(i > 0) 
                    {
                        sb2.AppendFormat("\n{0}|{1}|{2}", name, version, description);
                    }
                    else
                    {
                        sb2.AppendFormat("{0}|{1}|{2}", name, version, description);
                    }
                    Info.Append(sb2.ToString());
                    count++;
                }

				StringBuilder sb4 = new StringBuilder();
                // Unloads the module by its object while $bImported is true; the name-based
                // Remove-Module after the try covers the case where an exception skipped this
                // step.
                sb4.Append("if($bImported -eq $true) {Remove-Module -ModuleInfo $module}");
                ps.Commands.Clear();
                ps.AddScript(sb4.ToString(), false);
                result = ps.Invoke();

            }


        }
        catch (Exception ex)
        {
            // Only the message goes to the log; the method then continues to the cleanup script
            // and returns the count reached so far.
            ModuleLogger.WriteLine(ex.Message);
            ps.Stop();
        }

		// Runs after both success and failure; SilentlyContinue keeps a module that is already
		// unloaded from raising an error.
		StringBuilder sb5 = new StringBuilder();
        sb5.Append("Remove-Module -Name \"");
        sb5.Append("$CacheTargetName");
        sb5.Append("\" -ErrorAction SilentlyContinue\n");
        ps.Commands.Clear();
        ps.AddScript(sb5.ToString(), false);
        result = ps.Invoke();

        return count;
    }

    /// <summary>
    /// Same flow as GenerateCacheForModule but for a snap-in: add it, cache it, append its record,
    /// then remove it; it returns nothing and ends with Remove-PSSnapin.
    /// </summary>
    private void GenerateCacheForSnapin(string ModulePath, ref Runspace CacheRunSpace, ref StringBuilder Info, int PowerShellVersion, StreamWriter ModuleLogger)
    {
        Collection<PSObject> result = null;

        string OutputDir = string.Format("{0}/LORLALOR/PresetCache 2.1/ModuleCacheV{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PowerShellVersion);
        PowerShell ps = PowerShell.Create();

        ps.Runspace = CacheRunSpace;
        CacheRunSpace.SessionStateProxy.SetVariable("CacheTargetName", ModulePath);

        StringBuilder sb = new StringBuilder();
        sb.Append("$module = Add-PSSnapin -Name \"");
        sb.Append("$CacheTargetName");
        sb.Append("\" -PassThru\r\n");
        // If Add-PSSnapin returns nothing, for instance when the snap-in is already loaded, the
        // loaded snap-in object is fetched by name instead so Build-ModuleCache still gets a
        // value.
        sb.Append("if($module -eq $null) { \r\n");
        sb.Append("$module = get-pssnapin -name \"");
        sb.Append("$CacheTargetName");
        sb.Append("\"\r\n}\r\n");

        try
        {
            ps.AddScript(sb.ToString(), false);
            result = ps.Invoke();

            int loopcount = 1;

            for (int i = 0; i < loopcount; i++)
            {
                StringBuilder sb2 = new StringBuilder();


                // As in the module case, result positions 0, 1 and 2 are expected to be the name,
                // version and description.
                sb2.AppendFormat("Build-ModuleCache $module \"{0}\"\r\n$module.name\r\n$module.version.ToString()\r\n$module.description\r\n", OutputDir);
                ps.Commands.Clear();
                ps.AddScript(sb2.ToString(), false);
                result = ps.Invoke();
                if (result.Count >= 2)
                {
                    StringBuilder sb3 = new StringBuilder();
                    string name = result[0].ToString().Trim();
                    string version = result[1].ToString().Trim();
                    string description = (result.Count > 2 && result[2] != null) ? result[2].ToString().Trim() : "";
                    
                    description = description.Replace("\r\n", " ");
                    description = description.Replace("\r", "");
                    description = description.Replace("\n", " ");

                    if(i > 0) 
                    {
                        sb3.AppendFormat("\n{0}|{1}|{2}", name, version, description);
                    }
                    else
                    {
                        sb3.AppendFormat("{0}|{1}|{2}", name, version, description);
                    }
                    Info.Append(sb3.ToString());
                }
            }


        }
        catch (Exception ex)
        {
            ModuleLogger.WriteLine(ex.Message);
            ps.Stop();
        }

        // Unlike the module cleanup this command has no SilentlyContinue, so a non-terminating
        // error here is left to the runspace's default error handling.
        StringBuilder sb4 = new StringBuilder();
        sb4.Append("Remove-PSSnapin -Name \"");
        sb4.Append("$CacheTargetName");
        sb4.Append("\"\n");
        ps.Commands.Clear();
        ps.AddScript(sb4.ToString(), false);
        result = ps.Invoke();

    }

	/// <summary>
	/// Appends loaded snap-ins and then registered ones; a snap-in that is both loaded and
	/// registered is added twice, and each failing query is skipped silently, keeping whatever was
	/// added before it.
	/// </summary>
	private void GetSnapins(ref Runspace CacheRunSpace, ref List<string> List)
    {
        Collection<PSObject> result = null;

        try
        {
            // Uses a raw Pipeline instead of a PowerShell object; each pipeline runs once and is
            // not reused.
            Pipeline Pipe = CacheRunSpace.CreatePipeline("Get-PSSnapin");
            result = Pipe.Invoke();

            int count = result.Count;

            for (int i = 0; i < count; i++)
            {
 		        // ToString on a snap-in result gives the text used later as its name for
 		        // Add-PSSnapin and Remove-PSSnapin.
 		        List.Add(result[i].ToString().Trim());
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
            // The -registered switch lists installed snap-ins whether or not they are loaded.
            Pipeline Pipe = CacheRunSpace.CreatePipeline("Get-PSSnapin * -registered");
            result = Pipe.Invoke();

            int count = result.Count;

            for (int i = 0; i < count; i++)
            {
 		        List.Add(result[i].ToString().Trim());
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
	/// Lists available modules and, unless SkipSnapins is true, snap-ins, as line-separated
	/// "name|version|description" records without writing any cache; it imports each module and
	/// adds each snap-in into a temporary runspace that is closed at the end.
	/// </summary>
	public void GetModuleList(out string Snapins, out string Modules, bool SkipSnapins)
	{
		Snapins = "";
		Modules = "";
        List<string> SnapinList = new List<string>();
        List<string> ModuleList = new List<string>();

        StringBuilder sbSnapins = new StringBuilder();
        StringBuilder sbModules = new StringBuilder();

        // m_ScriptHost must already exist from an earlier Import or GenerateCache call on this
        // object; here the host is reused, not created.
        Runspace myRunSpace = RunspaceFactory.CreateRunspace(m_ScriptHost);
        m_ScriptHost._UI.ReturnDefaultChoice = true;
        m_ScriptHost._UI.SuppressDialogs = true;
        myRunSpace.Open();

        GetModules(ref myRunSpace, ref ModuleList);
        
        foreach (string module in ModuleList)
        {
            StringBuilder sbModule = new StringBuilder();
            GenerateModuleInfo(module, ref myRunSpace, ref sbModule);
            // Modules that produce no record are skipped, so Modules holds only filled lines.
            if (sbModule.Length != 0)
            {
                sbModules.AppendLine(sbModule.ToString());
            }
        }

        if (!SkipSnapins)
        {

            GetSnapins(ref myRunSpace, ref SnapinList);

            foreach (string snapin in SnapinList)
            {
                StringBuilder sbSnapin = new StringBuilder();
                GenerateSnapinInfo(snapin, ref myRunSpace, ref sbSnapin);
                // Empty snap-in records are still appended, so a snap-in that fails to load leaves
                // a blank line in Snapins.
                sbSnapins.AppendLine(sbSnapin.ToString());
            }
            // A fixed record for the core snap-in is always added last, whatever the query
            // returned.
            sbSnapins.AppendLine("Microsoft.PowerShell.Core|3.0.0.0|");
        }
        Snapins = sbSnapins.ToString();
        Modules = sbModules.ToString();

        // The flags are reset because the same host object is kept in m_ScriptHost after this
        // call.
        m_ScriptHost._UI.ReturnDefaultChoice = false;
        m_ScriptHost._UI.SuppressDialogs = false;
        myRunSpace.Close();

    }

    /// <summary>
    /// Fills List with the names of all available modules, leaving out any whose lower-cased name
    /// contains "powersploit"; errors end the scan silently, keeping the names added so far.
    /// </summary>
    private void GetModules(ref Runspace CacheRunSpace, ref List<string> List)
    {

        Collection<PSObject> result = null;
        StringBuilder sb = new StringBuilder();
        sb.Append("Get-Module -Listavailable");
        try
        {
            Pipeline Pipe = CacheRunSpace.CreatePipeline(sb.ToString());
            result = Pipe.Invoke();

            int count = result.Count;

            for (int i = 0; i < count; i++)
            {

                if (result[i] != null)
                {
                    {
                        string name = result[i].ToString().Trim();
                        // The match is a substring test on the lower-cased name, so a name such as
                        // "MyPowerSploitTools" is also left out.
                        if (!(name.ToLower().Contains("powersploit"))) 	        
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
    /// Reads every available module's name, version and description, appends each as a record to
    /// Info and each name to List, and adds to UpdateList the names whose cache files are missing
    /// or empty.
    /// </summary>
    private void GetUpdatedModules(ref Runspace CacheRunSpace, ref List<string> List, ref List<string> UpdateList, ref StringBuilder Info)
    {
        Collection<PSObject> result = null;
        StringBuilder sb = new StringBuilder();
        string CacheDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        CacheDir += "/LORLALOR/PresetCache 2.1/ModuleCacheV2/";
        // The try inside the script lets one module whose version or description cannot be read
        // skip its remaining values without stopping the loop.
        sb.Append("$modules = Get-Module -listavailable\r\n");
        sb.Append("foreach($mod in $modules)\r\n");
        sb.Append("{\r\ntry {\r\n");
        sb.Append("$mod.name\r\n");
        sb.Append("$mod.version.ToString()\r\n");
        sb.Append("$mod.description\r\n");
        sb.Append("}\r\n");
        sb.Append("catch {}\r\n");
        sb.Append("}");
        try
        {
            Pipeline Pipe = CacheRunSpace.CreatePipeline(sb.ToString());
            result = Pipe.Invoke();

            int count = result.Count;

            // Results are read in groups of three, name at i, version at i + 1 and description at
            // i + 2, matching the three output statements per module in the script.
            for (int i = 0; i < count; i += 3)
            {
                if (result[i] != null)
                {
                    string name = result[i].ToString().Trim();

                    // Filtered modules add nothing to List, UpdateList or Info, the same filter
                    // GetModules applies.
                    if (name.ToLower().Contains("powersploit")) continue;
                    #region build path to long filename

                    StringBuilder longpath = new StringBuilder();
                        string version;
                        if (result[i + 1] != null)
                        {
                            version = result[i + 1].ToString().Trim();
                        }
                        else
                        {
                            version = "0.0.0.0";
                        }

                    string description;
                    if (result[i + 2] != null)
                    {
                        description = result[i + 2].ToString().Trim();
                    }
                    else
                    {
                        description = "";
                    }

                    if (version.Length > 0)
                    {
                        // Example: module "Foo" with version "1.2" gives CacheDir + "/Foo.1.2.".
                        // The file names below then end in "cmdlets", "alias" and "syntax".
                        // CacheDir already ends in a slash, so the separator appears twice.
                        longpath.AppendFormat("{0}/{1}.{2}.", CacheDir, name, version);
                    }
                    else
                    {
                        longpath.AppendFormat("{0}/{1}.", CacheDir, name);
                    }

                    string cmdletFile = longpath.ToString() + "cmdlets";
                    string aliasFile = longpath.ToString() + "alias";
                    string syntaxFile = longpath.ToString() + "syntax";
                    // Only the cmdlet and syntax files are checked for length; the alias file is
                    // only checked for existence.
                    long cmdletLength = 0;
                    long syntaxLength = 0;
                    
                    try
                    {
                        // FileInfo.Length throws when the file is missing, and the catch then sets
                        // both lengths to 0, which also marks the module for an update.
                        cmdletLength = new System.IO.FileInfo(cmdletFile).Length;
                        syntaxLength = new System.IO.FileInfo(syntaxFile).Length;

                    }
                    catch (Exception)
                    {
                        cmdletLength = 0;
                        syntaxLength = 0;
                    }

                    // For example "Foo" version "1.2" is queued when ".../Foo.1.2.syntax" exists
                    // but is 0 bytes long.
                    if (!System.IO.File.Exists(cmdletFile) || !System.IO.File.Exists(aliasFile) || !System.IO.File.Exists(syntaxFile) || cmdletLength == 0 || syntaxLength == 0)
                    {
                        // A module found in several folders appears once in UpdateList but once
                        // per copy in List and Info.
                        if (!UpdateList.Contains(name)) UpdateList.Add(name);
                    }
                    #endregion

                    StringBuilder sb1 = new StringBuilder();
                    description = description.Replace("\r\n", " ");
                    description = description.Replace("\r", "");
                    description = description.Replace("\n", " ");
                    sb1.AppendFormat("{0}|{1}|{2}", name, version, description);
                    Info.AppendLine(sb1.ToString());


                    List.Add(name);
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
	/// Full cache build: writes the core cache, the snap-in caches unless SkipSnapins is true, and
	/// a cache for each module whose files are missing or empty, then returns records for all
	/// snap-ins and all available modules, logging progress to files in the application data
	/// folder.
	/// </summary>
	public void GenerateCache(out string Snapins, out string Modules, bool SkipSnapins)
	{
		Snapins = "";
		Modules = "";
        string logfile = "";

        m_ScriptHost = new PWSHHost();

        string LogDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        LogDir += "/LORLALOR/CachedData 2.1/Local Machine";
        // Import relies on this folder for its log file, so it can only open its log once this
        // method has run at least once.
        if (!System.IO.Directory.Exists(LogDir))
        {
            System.IO.Directory.CreateDirectory(LogDir);
        }
        string CacheDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        CacheDir += "/LORLALOR/PresetCache 2.1/ModuleCacheV2/";

        List<string> SnapinList = new List<string>();
        List<string> ModuleList = new List<string>();
        List<string> UpdatedModuleList = new List<string>();

        StringBuilder sbModules = new StringBuilder();
        StringBuilder sbSnapins = new StringBuilder();
        Runspace myRunSpace = RunspaceFactory.CreateRunspace(m_ScriptHost);
        m_ScriptHost._UI.ReturnDefaultChoice = true;
        m_ScriptHost._UI.SuppressDialogs = true;
        myRunSpace.Open();

        #region Load Ps1 Functions Into runspace
        PowerShell powershell = PowerShell.Create();
        powershell.Runspace = myRunSpace;

		

        // With autoloading off, get-command lists only the commands loaded at startup, and that
        // list is stored in $Global:CoreCmdlets before the helper functions are loaded and any
        // module is imported.
        powershell.AddScript("$PSModuleAutoloadingPreference = \"None\"" + "\r\n" + 
                              "$Global:CoreCmdlets = get-command -commandtype cmdlet, alias, function");
		powershell.Invoke();
		
        powershell.Commands.Clear();
        // Runs after CoreCmdlets is captured, so the helper functions defined by this script are
        // not in that list.
        powershell.AddScript(Functions);
        powershell.Invoke();

        #endregion

        #region Generate Core Scriptable Cache
        // Build-CoreCache runs while autoloading is still off; any exception here is not caught
        // and leaves this method before any log file is opened.
        GenerateCacheForCore(ref myRunSpace, POWERSHELLVERSION);
        powershell.Commands.Clear();
        // Autoloading is turned back on so that later module imports can resolve the commands they
        // depend on.
        powershell.AddScript("$PSModuleAutoloadingPreference = \"All\"");
        powershell.Invoke();
        #endregion

        #region Generate Snapin Data

        List<string> InfoList = new List<string>();

        // When SkipSnapins is true, SnapinList stays empty, so no module is later skipped for
        // sharing a snap-in's name.
        if (!SkipSnapins)
        {

            GetSnapins(ref myRunSpace, ref SnapinList);

            logfile = LogDir + "/";
            if (IntPtr.Size == 8)
            {
                logfile += "SnapinV2_64bit.log";
            }
            else
            {
                logfile += "SnapinV2_32bit.log";
            }
            // Opening this log is not guarded; a failure throws out of the method and leaves the
            // runspace open.
            System.IO.StreamWriter ModuleLogger = new StreamWriter(logfile);

            foreach (string module in SnapinList)
            {

                StringBuilder tsnapin = new StringBuilder();
                GenerateCacheForSnapin(module, ref myRunSpace, ref tsnapin, POWERSHELLVERSION, ModuleLogger);

                // Each snap-in's record, empty or not, is logged; only non-empty records reach
                // Snapins.
                ModuleLogger.WriteLine(tsnapin.ToString());
                if (tsnapin.Length != 0)
                {
                    sbSnapins.AppendLine(tsnapin.ToString());
                    InfoList.Add(tsnapin.ToString());
                }
            }
            ModuleLogger.Close();
        }

        #endregion

        logfile = LogDir + "/";
        if (IntPtr.Size == 8)
        {
            logfile += "ModuleV2_64bit.log";
        }
        else
        {
            logfile += "ModuleV2_32bit.log";
        }
        // The module log is separate from the snap-in log and is also replaced on each run.
        System.IO.StreamWriter Logger = new StreamWriter(logfile);

        #region Generate Module Data
        GetUpdatedModules(ref myRunSpace, ref ModuleList, ref UpdatedModuleList, ref sbModules);

        // An empty list means the module query returned nothing or failed inside
        // GetUpdatedModules, whose errors are swallowed.
        if (ModuleList.Count == 0) 
        {
            Logger.WriteLine("Error: Module list empty");
        }
        else
        {

            foreach (string module in UpdatedModuleList)
            {
                // A name that is also a snap-in was already cached by GenerateCacheForSnapin and
                // is not imported as a module.
                if (!SnapinList.Contains(module))
                {
                    #region generate module cache

                    try
                    {

                        StringBuilder tmodule = new StringBuilder();

                        Logger.WriteLine(module);

                        // Exceptions inside GenerateCacheForModule are logged there; the outer
                        // catch covers what happens around it.
                        GenerateCacheForModule(module, ref myRunSpace, ref tmodule, POWERSHELLVERSION, Logger);

                       StringBuilder sbsave = new StringBuilder();
                       Logger.WriteLine(tmodule.ToString());
                       string strVers = tmodule.ToString();
                       
                       // Takes the middle field of the record: "Foo|1.2|Some text" is cut to
                       // "Foo|1.2" and then to "1.2"; an empty record has no bar and gives an
                       // empty version.
                       int loc=strVers.LastIndexOf('|');
                        if (loc != -1)
                        {
                            strVers = strVers.Substring(0, loc);
                            loc = strVers.LastIndexOf('|');
                            if (loc != -1)
                            {
                                strVers = strVers.Substring(loc + 1);
                            }
                        }
                        else
                        {
                            strVers = "";
                        }
                        if (strVers.Length > 0)
                        {
                            sbsave.AppendFormat("{0}/{1}.{2}.", CacheDir, module, strVers);
                        }
                        else
                        {
                            sbsave.AppendFormat("{0}/{1}.", CacheDir, module);
                        }

                        string cmdletFile = sbsave.ToString() + "cmdlets";
                        string aliasFile = sbsave.ToString() + "alias";
                        string syntaxFile = sbsave.ToString() + "syntax";

                        // Checks that the files built for this module exist, using the same file
                        // name layout as GetUpdatedModules.
                        if (!System.IO.File.Exists(cmdletFile) || !System.IO.File.Exists(aliasFile) || !System.IO.File.Exists(syntaxFile))
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("ERROR: Pre-Cache files for ");
                            sb.Append(module);
                            sb.Append(" where not generated");
                            Logger.WriteLine(sb.ToString());
                        }
                    }
                    catch (Exception exc)
                    {
						StringBuilder sb2 = new StringBuilder();
                        sb2.Append("ERROR: ");
                        sb2.Append(module);
                        sb2.Append(" caused an exception while generating its cache:");
                        sb2.Append(exc.Message);
                        Logger.WriteLine(sb2.ToString());
                    }
                    #endregion
                }

            }

        }
        #endregion


        // Added even when SkipSnapins is true, so Snapins always holds at least this record.
        sbSnapins.AppendLine("Microsoft.PowerShell.Core|3.0.0.0|");
        Snapins = sbSnapins.ToString();
        Modules = sbModules.ToString();
        Logger.WriteLine(Snapins);
        Logger.WriteLine(Modules);
        Logger.Close();
        m_ScriptHost._UI.ReturnDefaultChoice = false;
        m_ScriptHost._UI.SuppressDialogs = false;
        // Stops any command still running on this PowerShell object before the runspace closes.
        powershell.Stop();
		myRunSpace.Close();

    }
    /// <summary>
    /// Imports a module by name and appends "name|version|description" to Info; the module is left
    /// loaded in the runspace, and any exception, including a null description at result[1], leaves
    /// Info empty.
    /// </summary>
    private void GenerateModuleInfo(string module, ref Runspace CacheRunSpace, ref StringBuilder Info)
    {
        Collection<PSObject> result = null;
        PowerShell ps = PowerShell.Create();
        ps.Runspace = CacheRunSpace;
        CacheRunSpace.SessionStateProxy.SetVariable("CacheTargetName", module);
        StringBuilder sb = new StringBuilder();
        sb.Append("$module = Import-Module \"");
        sb.Append("$CacheTargetName");
        sb.Append("\" -passthru\r\n$module.version\r\n$module.description\r\n");
        try
        {
            ps.AddScript(sb.ToString(), false);
            result = ps.Invoke();

            if (result.Count >= 2)
            {
				StringBuilder sb2 = new StringBuilder();
                string version = result[0].ToString().Trim();
                sb2.AppendFormat("{0}|{1}|{2}", module, version, result[1].ToString().Trim());
                string data = sb2.ToString();
                // "\r\n" becomes one space, then a lone "\r" is dropped and a lone "\n" becomes a
                // space, so the record stays on one line.
                if (data.IndexOf("\r\n") != -1)
                {
                    data = data.Replace("\r\n", " ");

                }
                data = data.Replace("\r", "");
                data = data.Replace("\n", " ");

                Info.Append(data);

            }

        }
        catch (Exception)
        { 
        }
    }

    /// <summary>
    /// Snap-in version of GenerateModuleInfo; the snap-in stays added to the runspace, and failures
    /// leave Info empty.
    /// </summary>
    private void GenerateSnapinInfo(string snapin, ref Runspace CacheRunSpace, ref StringBuilder Info)
    {
        Collection<PSObject> result = null;
        PowerShell ps = PowerShell.Create();
        ps.Runspace = CacheRunSpace;
        CacheRunSpace.SessionStateProxy.SetVariable("CacheTargetName", snapin);
        StringBuilder sb = new StringBuilder();
        sb.Append("$snapin = Add-Pssnapin ");
        sb.Append("$CacheTargetName");
        // $CacheTargetName is not quoted here, but PowerShell still passes its value as a single
        // argument.
        sb.Append(" -passthru\r\n$snapin.version\r\n$snapin.description\r\n");
        try
        {
            ps.AddScript(sb.ToString(), false);

            result = ps.Invoke();

            if (result.Count >= 2)
            {
				StringBuilder sb2 = new StringBuilder();
                string version = result[0].ToString().Trim();
 
                sb2.AppendFormat("{0}|{1}|{2}", snapin, version, result[1].ToString().Trim());
                string data = sb2.ToString();
                if (data.IndexOf("\r\n") != -1)
                {
                    data = data.Replace("\r\n", " ");

                }
                data = data.Replace("\r", "");
                data = data.Replace("\n", " ");

                Info.Append(data);

            }

        }
        catch (Exception)
        {
        }
    }
}


namespace ImportModule
{
    /// <summary>
    /// Host UI used by the runspaces: every prompt returns without user input, and all text output
    /// is sent to m_HostWindow through SendMessage.
    /// </summary>
    class PWSHHostUserInterface : PSHostUserInterface
    {


        /// <summary>
        /// The Unicode entry point lets the string argument go to the window as UTF-16 text.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "SendMessage", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, string lParam);

        /// <summary>
        /// These values are passed as message numbers in the SendMessage calls below; the receiving
        /// window must use the same numbers.
        /// </summary>
        private const uint WMU_WRITELINE = 2032;
        private const uint WMU_JUMPTODEBUGLINE = 2041;
        private const uint WMU_SETBREAKSTATE = 2042;
        private const uint WMU_CONSOLEOUTPUT = 2056;

        /// <summary>
        /// Zero until a caller sets it; output is then sent to a zero handle.
        /// </summary>
        public IntPtr m_HostWindow = (IntPtr) 0;

        public bool UseDebugConsole = false;
        /// <summary>
        /// None of the prompt methods below reads this flag; the choice method returns the default
        /// whatever its value.
        /// </summary>
        public bool ReturnDefaultChoice = false;
        public bool SuppressDialogs = false;

        /// <summary>
        /// Returns an empty dictionary, so no field asked for by a script gets a value.
        /// </summary>
        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            return new Dictionary<string, PSObject>();
        }

        /// <summary>
        /// Always picks the caller's default, so scripts that ask for confirmation go on without
        /// waiting.
        /// </summary>
        public override Int32 PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, Int32 defaultChoice)
        {
            return defaultChoice;
        }

        /// <summary>
        /// Returns a credential with an empty user name and an empty password instead of asking for
        /// one.
        /// </summary>
        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            SecureString sPassword = new SecureString();
            return new PSCredential("", sPassword);
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            SecureString sPassword = new SecureString();
            return new PSCredential("", sPassword);
        }

        public override PSHostRawUserInterface RawUI
        {
            get
            {
                return myRawUi;
            }
        }

        private PWSHRawUserInterface myRawUi = new PWSHRawUserInterface();

        /// <summary>
        /// Returns an empty string, so a script reading from the host never blocks.
        /// </summary>
        public override string ReadLine()
        {
            return "";
        }

        public override SecureString ReadLineAsSecureString()
        {
            return new SecureString();
        }

        /// <summary>
        /// UseDebugConsole picks which message number carries the text; the wParam value is the
        /// same in both branches.
        /// </summary>
        public override void Write(string value)
        {
            if (this.UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr)4, value);
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, value);
            }
        }



        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            if (this.UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr)4, value);
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)4, value);
            }
        }

        /// <summary>
        /// Debug, error, verbose and warning lines get a text prefix so the receiving window can
        /// tell them apart in plain output.
        /// </summary>
        public override void WriteDebugLine(string message)
        {
            if (this.UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr)5,string.Format(CultureInfo.CurrentCulture, "DEBUG: {0}", message));
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)5, string.Format(CultureInfo.CurrentCulture, "DEBUG: {0}", message));
            }
        }



        public override void WriteErrorLine(string value)
        {
            if (this.UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr)2, string.Format(CultureInfo.CurrentCulture, "ERROR: {0}", value));
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, string.Format(CultureInfo.CurrentCulture, "ERROR: {0}", value));
            }
        }

        public override void WriteLine()
        {
            if (this.UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr)2, "");
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, "");
            }
        }

        public override void WriteLine(string value)
        {
            if (this.UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr)2, value);
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, value);
            }
        }

        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            if (this.UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr)2, value);
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, value);
            }
        }

        public void CleanProgressDialogs()
        {
        }


        /// <summary>
        /// Draws nothing whether or not SuppressDialogs is set, so progress records are dropped.
        /// </summary>
        public override void WriteProgress(Int64 sourceId, ProgressRecord record)
        {
            if (SuppressDialogs)
            {
                return;
            }
        }

        public override void WriteVerboseLine(string message)
        {
            if (this.UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr)2, string.Format(CultureInfo.CurrentCulture, "VERBOSE: {0}", message));
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, string.Format(CultureInfo.CurrentCulture, "VERBOSE: {0}", message));
            }
        }

        /// <summary>
        /// Uses the current culture only to format the prefix; the message text is passed through
        /// unchanged.
        /// </summary>
        public override void WriteWarningLine(string message)
        {
            if (this.UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr)2, string.Format(CultureInfo.CurrentCulture, "WARNING: {0}", message));
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)2, string.Format(CultureInfo.CurrentCulture, "WARNING: {0}", message));
            }
        }
    }
}

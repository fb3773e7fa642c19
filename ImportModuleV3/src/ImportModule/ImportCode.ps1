# The helper functions that CImportModule loads into each runspace it caches from, embedded into
# both parts as ImportModule.ImportCode.ps1. Build-ModuleCache and Build-CoreCache write nothing
# to the pipeline: their callers read name, version and description by position from what
# follows them.

# Returns the file that Import-Module loads a listed, not yet imported module from.
function Get-ModulePath
{
    param($Module)

    $Module.Path
}

# Writes <Name>.<Version>.cmdlets, .alias and .syntax for a module or a snap-in into OutputDir.
function Build-ModuleCache
{
    param($Module, [string]$OutputDir)

    if ($Module -is [System.Management.Automation.PSModuleInfo])
    {
        $commands = @($Module.ExportedCmdlets.Values) + @($Module.ExportedFunctions.Values)
        $aliases = @($Module.ExportedAliases.Values)
    }
    else
    {
        # A snap-in lists its cmdlets under its own name.
        $commands = @(Get-Command -Module $Module.Name -CommandType Cmdlet)
        $aliases = @()
    }
    Write-CommandCache $OutputDir ("{0}.{1}." -f $Module.Name, $Module.Version) $commands $aliases
}

# Writes the same three files for the commands in $Global:CoreCmdlets.
function Build-CoreCache
{
    param([string]$OutputDir)

    $commands = @($Global:CoreCmdlets | Where-Object { $_.CommandType -ne 'Alias' })
    $aliases = @($Global:CoreCmdlets | Where-Object { $_.CommandType -eq 'Alias' })
    Write-CommandCache $OutputDir "Microsoft.PowerShell.Core.3.0.0.0." $commands $aliases
}

# .cmdlets: one command name a line; .alias: Name|Definition a line; .syntax: the syntax lines of
# each command, one parameter set a line. All three are written, even when empty.
function Write-CommandCache
{
    param([string]$OutputDir, [string]$FileName, $Commands, $Aliases)

    if (-not (Test-Path -LiteralPath $OutputDir))
    {
        $null = New-Item -ItemType Directory -Path $OutputDir -Force
    }
    $basePath = Join-Path $OutputDir $FileName

    $names = @($Commands | ForEach-Object { $_.Name })
    $aliasLines = @($Aliases | ForEach-Object { "{0}|{1}" -f $_.Name, $_.Definition })
    $syntaxLines = @(foreach ($command in $Commands)
    {
        if ($command.ModuleName)
        {
            $syntax = Get-Command -Name $command.Name -Module $command.ModuleName -Syntax -ErrorAction SilentlyContinue
        }
        else
        {
            $syntax = Get-Command -Name $command.Name -Syntax -ErrorAction SilentlyContinue
        }
        $syntax -split "\r?\n" | Where-Object { $_.Trim() } | ForEach-Object { $_.Trim() }
    })

    Set-Content -LiteralPath ($basePath + "cmdlets") -Value $names
    Set-Content -LiteralPath ($basePath + "alias") -Value $aliasLines
    Set-Content -LiteralPath ($basePath + "syntax") -Value $syntaxLines
}

@{
    RootModule = 'Foo.psm1'
    ModuleVersion = '1.2.0'
    GUID = '5d9a2f9e-3c2b-4d8e-9f1a-0b6c7d8e9f01'
    Description = 'Foo tools
second line'
    FunctionsToExport = @('Get-Foo', 'Set-Foo')
    AliasesToExport = @('gfoo')
    CmdletsToExport = @()
    TypesToProcess = @('Foo.types.ps1xml')
}

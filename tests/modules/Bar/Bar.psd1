@{
    RootModule = 'Bar.psm1'
    ModuleVersion = '0.3'
    GUID = '6e0b3a0f-4d3c-4e9f-8a2b-1c7d8e9f0a12'
    Description = 'Bar tools'
    FunctionsToExport = @('Get-Bar')
    AliasesToExport = @('gbar')
}

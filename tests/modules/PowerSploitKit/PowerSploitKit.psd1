@{
    ModuleVersion = '1.0'
    GUID = '7f1c4b10-5e4d-4fa0-9b3c-2d8e9f0a1b23'
    Description = 'Never listed'
    FunctionsToExport = @()
}

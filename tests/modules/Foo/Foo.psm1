function Get-Foo
{
    param([string]$Name, [int]$Count)
    $Name
}
function Set-Foo
{
    param([Parameter(Mandatory)][string]$Value)
}
New-Alias -Name gfoo -Value Get-Foo
Export-ModuleMember -Function Get-Foo, Set-Foo -Alias gfoo

function Get-Bar { param([string]$Path) $Path }
New-Alias -Name gbar -Value Get-Bar
Export-ModuleMember -Function Get-Bar -Alias gbar

# Stand-in for the Delivery Controller's broker commands: only the two the scan runs. They answer from the
# stand-in site file named by $env:LTSR_STANDIN_SITE (see stubs/site.json); an unknown address fails.

function Get-StandInSite([string] $AdminAddress)
{
    $site = (Get-Content -Raw $env:LTSR_STANDIN_SITE | ConvertFrom-Json -AsHashtable).Sites[$AdminAddress]
    if ($null -eq $site) { throw "Could not contact the Delivery Controller at '$AdminAddress'." }
    $site
}

function Get-BrokerController([Parameter(Mandatory)][string] $AdminAddress)
{
    (Get-StandInSite $AdminAddress).Controllers | ForEach-Object { [pscustomobject]$_ }
}

function Get-BrokerMachine([Parameter(Mandatory)][string] $AdminAddress)
{
    (Get-StandInSite $AdminAddress).Machines | ForEach-Object { [pscustomobject]$_ }
}

Export-ModuleMember -Function Get-BrokerController, Get-BrokerMachine

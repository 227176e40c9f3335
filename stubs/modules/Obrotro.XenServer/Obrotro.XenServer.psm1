# Stand-in for the XenServer PowerShell module: only the commands the scan runs. Servers come from the
# stand-in site file named by $env:LTSR_STANDIN_SITE; an unknown server fails, and so does a credential
# whose user name is not the server's.

$script:Server = $null

function Connect-XenServer([Parameter(Mandatory)][string] $Server, [pscredential] $Creds)
{
    $xenServer = (Get-Content -Raw $env:LTSR_STANDIN_SITE | ConvertFrom-Json -AsHashtable).XenServers[$Server]
    if ($null -eq $xenServer) { throw "Could not connect to the XenServer '$Server'." }
    if ($null -eq $Creds -or $Creds.UserName -ne $xenServer.UserName) { throw "Authentication of the XenServer '$Server' failed." }
    $script:Server = $xenServer
}

function Get-XenHost
{
    if ($null -eq $script:Server) { throw "There is no XenServer session." }
    [pscustomobject]@{ software_version = @{ product_version = $script:Server.ProductVersion } }
}

function Disconnect-XenServer
{
    $script:Server = $null
}

Export-ModuleMember -Function Connect-XenServer, Get-XenHost, Disconnect-XenServer

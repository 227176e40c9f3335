# Stand-in for CimCmdlets (WMI over WinRM on Windows machines): only the commands the scan runs. Computers
# and their Win32_Product instances come from the stand-in site file named by $env:LTSR_STANDIN_SITE; an
# unknown computer fails, and a computer listed in HttpsOnly refuses a session without -UseSsl.

function Get-StandInSite
{
    Get-Content -Raw $env:LTSR_STANDIN_SITE | ConvertFrom-Json -AsHashtable
}

function New-CimSessionOption([switch] $UseSsl)
{
    [pscustomobject]@{ UseSsl = [bool]$UseSsl }
}

function New-CimSession([Parameter(Mandatory)][string] $ComputerName, $SessionOption)
{
    $site = Get-StandInSite
    if ($null -eq $site.Computers[$ComputerName])
    {
        Write-Error "WinRM cannot complete the operation: the computer '$ComputerName' cannot be reached."
    }
    elseif ($site.HttpsOnly -contains $ComputerName -and -not $SessionOption.UseSsl)
    {
        Write-Error "WinRM cannot complete the operation: '$ComputerName' accepts only HTTPS connections."
    }
    else
    {
        [pscustomobject]@{ ComputerName = $ComputerName; UseSsl = [bool]$SessionOption.UseSsl }
    }
}

function Get-CimInstance([Parameter(Mandatory)][string] $ClassName, $CimSession)
{
    if ($ClassName -ne 'Win32_Product') { throw "Invalid class '$ClassName'." }
    $computerName = if ($CimSession) { $CimSession.ComputerName } else { 'localhost' }
    (Get-StandInSite).Computers[$computerName] | ForEach-Object { [pscustomobject]$_ }
}

function Remove-CimSession([Parameter(Mandatory)] $CimSession)
{
}

Export-ModuleMember -Function New-CimSessionOption, New-CimSession, Get-CimInstance, Remove-CimSession

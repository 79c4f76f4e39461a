# Stand-in for what the Windows server offers over plain PowerShell that PowerShell on Linux lacks:
# WMI's Win32_Share class, reached as ([WMICLASS]"WIN32_Share").Create(path, name, type) and as
# Get-WmiObject -Class Win32_Share. Shares are recorded in this session only; nothing is shared on
# a network.
$script:Shares = [System.Collections.Generic.List[object]]::new()

class WmiClass {
    [string] $ClassName

    WmiClass([string] $className) { $this.ClassName = $className }

    # Win32_Share's codes: 0 success, 22 the share name is taken, 24 the path is not a folder.
    [object] Create([string] $path, [string] $name, [int] $type) {
        $code = 0
        if (-not (Test-Path -LiteralPath $path -PathType Container)) { $code = 24 }
        elseif ($script:Shares.Name -contains $name) { $code = 22 }
        else { $script:Shares.Add([pscustomobject]@{ Name = $name; Path = $path; Type = $type }) }
        return [pscustomobject]@{ ReturnValue = $code }
    }
}

[psobject].Assembly.GetType('System.Management.Automation.TypeAccelerators')::Add('WMICLASS', [WmiClass])

function Get-WmiObject([string]$Class) {
    if ($Class -ne 'Win32_Share') { Write-Error "The class '$Class' isn't offered by this stand-in."; return }
    $script:Shares
}

# Stand-in for the Exchange server's management endpoint (http://SERVER/powershell): the Exchange
# cmdlets that RemoteExec calls, as functions working on an organisation read from a JSON store
# file. Each mailbox holds items with Folder, Received, Size and Subject; an export writes the items
# it takes as JSON to its FilePath, which stands in for the .pst file, and an import reads them
# back. Changes live in this session only; the store file is not written.
param([string]$Store)

$script:Organisation = Get-Content -LiteralPath $Store -Raw | ConvertFrom-Json
$script:ExportRequests = [System.Collections.Generic.List[object]]::new()
$script:ImportRequests = [System.Collections.Generic.List[object]]::new()

function Find-Server([string]$Name) {
    $server = $script:Organisation.servers | Where-Object name -eq $Name
    if (-not $server) { Write-Error "The Exchange server '$Name' couldn't be found." }
    $server
}

function Find-Mailbox([string]$Identity) {
    $mailbox = $script:Organisation.servers.databases.mailboxes | Where-Object { $_.name -eq $Identity -or $_.alias -eq $Identity }
    if (-not $mailbox) { Write-Error "The mailbox '$Identity' couldn't be found." }
    $mailbox
}

# Exchange's ByteQuantifiedSize text, such as "4.1 KB (4,200 bytes)".
function Format-Size([long]$Bytes) {
    $value = [double]$Bytes
    $unit = 'B'
    foreach ($next in 'KB', 'MB', 'GB') {
        if ($value -lt 1024) { break }
        $value /= 1024
        $unit = $next
    }
    '{0:0.#} {1} ({2:N0} bytes)' -f $value, $unit, $Bytes
}

# Works out an OPath ContentFilter such as (Received -ge "03/04/2024 09:00:00 AM") -and (...) for
# one item: each comparison of a property with a quoted date becomes $true or $false, and what is
# left may hold only parentheses, -and, -or and -not.
function Test-ContentFilter($Item, [string]$Filter) {
    if (-not $Filter) { return $true }
    $expression = $Filter -replace '(\w+)\s+-(eq|ne|gt|ge|lt|le)\s+"([^"]*)"', {
        $left = [datetime]$Item.($_.Groups[1].Value)
        $right = [datetime]$_.Groups[3].Value
        $result = switch ($_.Groups[2].Value) {
            'eq' { $left -eq $right } 'ne' { $left -ne $right }
            'gt' { $left -gt $right } 'ge' { $left -ge $right }
            'lt' { $left -lt $right } 'le' { $left -le $right }
        }
        '$' + $result
    }
    if ($expression -notmatch '^(\s|[()]|-and|-or|-not|\$true|\$false)*$') { throw "The ContentFilter '$Filter' isn't supported." }
    [bool](Invoke-Expression $expression)
}

function Select-Items($Items, [string[]]$IncludeFolders, [string[]]$ExcludeFolders, [string]$ContentFilter) {
    @($Items) | Where-Object {
        $_ -and (-not $IncludeFolders -or $IncludeFolders -contains $_.folder) -and
        $ExcludeFolders -notcontains $_.folder -and (Test-ContentFilter $_ $ContentFilter)
    }
}

function Add-Request($Requests, $Mailbox, [string]$FilePath) {
    $request = [pscustomobject]@{ Mailbox = $Mailbox.alias; Status = 'Completed'; RequestGuid = [guid]::NewGuid(); FilePath = $FilePath }
    $Requests.Add($request)
    $request
}

function Remove-Request($Requests, [string]$Identity) {
    $request = $Requests | Where-Object { "$($_.RequestGuid)" -eq $Identity }
    if ($request) { [void]$Requests.Remove($request) } else { Write-Error "The request '$Identity' couldn't be found." }
}

function Get-ExchangeServer {
    foreach ($server in $script:Organisation.servers) { [pscustomobject]@{ Name = $server.name } }
}

function Get-MailboxDatabase([string]$Server) {
    foreach ($database in (Find-Server $Server).databases) { [pscustomobject]@{ Name = $database.name } }
}

function Get-Mailbox([string]$Server) {
    $found = Find-Server $Server
    foreach ($mailbox in $found.databases.mailboxes) {
        [pscustomobject]@{ Name = $mailbox.name; Alias = $mailbox.alias; ServerName = $found.name; ProhibitSendQuota = $mailbox.prohibitSendQuota }
    }
}

function Get-MailboxFolderStatistics([string]$Identity) {
    $mailbox = Find-Mailbox $Identity
    if (-not $mailbox) { return }
    $mailbox.items | Group-Object folder | ForEach-Object {
        $size = ($_.Group | Measure-Object size -Sum).Sum
        [pscustomobject]@{ Name = $_.Name; ItemsInFolder = [int]$_.Count; FolderSize = Format-Size $size }
    }
}

function New-MailboxExportRequest([string]$Mailbox, [string]$FilePath, [string]$ContentFilter, [string[]]$IncludeFolders, [string[]]$ExcludeFolders) {
    $found = Find-Mailbox $Mailbox
    if (-not $found) { return }
    $items = @(Select-Items $found.items $IncludeFolders $ExcludeFolders $ContentFilter)
    try { ConvertTo-Json -InputObject $items -Depth 3 | Set-Content -LiteralPath $FilePath -ErrorAction Stop }
    catch { Write-Error $_.Exception.Message; return }
    Add-Request $script:ExportRequests $found $FilePath
}

function New-MailboxImportRequest([string]$Mailbox, [string]$FilePath, [string[]]$IncludeFolders, [string[]]$ExcludeFolders) {
    $found = Find-Mailbox $Mailbox
    if (-not $found) { return }
    if (-not (Test-Path -LiteralPath $FilePath -PathType Leaf)) { Write-Error "The file '$FilePath' couldn't be found."; return }
    $items = Get-Content -LiteralPath $FilePath -Raw | ConvertFrom-Json
    $found.items = @($found.items) + @(Select-Items $items $IncludeFolders $ExcludeFolders)
    Add-Request $script:ImportRequests $found $FilePath
}

function Get-MailboxExportRequest { $script:ExportRequests }

function Get-MailboxImportRequest { $script:ImportRequests }

function Remove-MailboxExportRequest([string]$Identity, [switch]$Confirm) { Remove-Request $script:ExportRequests $Identity }

function Remove-MailboxImportRequest([string]$Identity, [switch]$Confirm) { Remove-Request $script:ImportRequests $Identity }

<#
.SYNOPSIS
    Watches one cluster's hosts while it is patched and connects again a host that comes back Disconnected, with the
    ESXi root sign-in. Prints one line per event: @@RECON {json}. Runs until it is ended, or until -ParentId is gone.
.DESCRIPTION
    Runs under Windows PowerShell 5.1 and PowerShell 7, against vCenter through PowerCLI.
    - A host already Disconnected when the watch starts is left alone.
    - A host that goes Disconnected is reconnected at once when vCenter recorded the weak-password error for it (an
      event on the host whose message says its password does not meet the requirements), otherwise once it has been
      Disconnected for -StaleSeconds (300).
    - Up to 3 attempts, -GapSeconds (60) apart; a task vCenter is already running on the host is waited out and not
      counted. Never with force, so a host another vCenter manages is not taken over.
    - A refused root sign-in stops all further attempts on the cluster, so the root password is never tried twice.
    - The hosts are read every -PollSeconds (15).
    Events: ready {leftAlone,hosts}; seen {host,why:"weak"|"stale",error}; try {host,n,of}; ok {host,n};
    fail {host,n,of,kind:"busy"|"weak"|"auth"|other,error}; gaveup {host,n,kind:"cert"|"managed"|other,error};
    stopped {host,error}; back {host}; error {error,fatal}; recovered.
    Standard input: two lines, the vCenter sign-in for -User and the ESXi root sign-in for -RootUser (each the password
    as ConvertFrom-SecureString writes it, or empty). -CredentialFile, an Export-Clixml of a [pscredential], wins over
    the vCenter line. PowerCLI's own certificate setting applies to the vCenter.

    -Fake <file> reads this JSON file in place of vCenter (the test setting ReconFake); no PowerCLI, no sign-in:
    {"hosts":[{"name":"esx01","cluster":"CL01","before":"Connected",
        "timeline":[{"after":20,"state":"Disconnected","weak":"<the weak-password error, if vCenter recorded it>"}],
        "attempts":["weak","ok"]}]}
    "after" is seconds since the watch started; the host is "before" until its first timeline entry. Each reconnect
    attempt takes the next of "attempts": ok, weak, busy, auth, cert, managed, or an error text (none left: ok). A host
    reconnected by the watch is Connected until its next timeline entry. A host that names its "cluster" is watched only
    by the watch of that -Cluster; one that names none, by every watch.
#>
param(
    [Parameter(Mandatory = $true)][string]$Server,
    [Parameter(Mandatory = $true)][string]$Cluster,
    [string]$User = '',
    [string]$RootUser = 'root',
    [Parameter(Mandatory = $true)][int]$ParentId,
    [string]$Hosts = '',
    [string]$CredentialFile = '',
    [string]$Fake = '',
    [int]$PollSeconds = 15,
    [int]$GapSeconds = 60,
    [int]$StaleSeconds = 300
)

$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)
# Windows PowerShell 5.1 would otherwise write an array as {"value":[...],"Count":n}.
Remove-TypeData System.Array -ErrorAction SilentlyContinue

$Attempts = 3
$WeakPattern = 'password.*(requirement|complex|polic|weak)'

function Send($record) {
    [Console]::Out.WriteLine('@@RECON ' + (ConvertTo-Json -InputObject $record -Compress -Depth 4))
    [Console]::Out.Flush()
}

$vcBlob = [Console]::In.ReadLine()
$rootBlob = [Console]::In.ReadLine()
$started = Get-Date
function Get-Elapsed { ((Get-Date) - $started).TotalSeconds }
$only = @($Hosts -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ })

# --- The hosts, read and reconnected either from the -Fake file or in vCenter ---------------------------------------
# Read-Hosts gives @{ <name> = @{ state; weak } }; Connect-Host gives @{ kind = ok|busy|weak|auth|cert|managed|other; error }.

if ($Fake) {
    $fakeHosts = @((Get-Content -Raw -LiteralPath $Fake | ConvertFrom-Json).hosts | Where-Object { -not $_.cluster -or $_.cluster -eq $Cluster })
    $tried = @{}
    $reconnectedAt = @{}
    function Read-Hosts {
        $now = Get-Elapsed
        $list = @{}
        foreach ($h in $fakeHosts) {
            $state = "$($h.before)"; $weak = ''; $since = -1
            foreach ($t in @($h.timeline | Where-Object { $_ -and $_.after -le $now })) { $state = $t.state; $weak = "$($t.weak)"; $since = $t.after }
            if ($reconnectedAt.Contains($h.name) -and $reconnectedAt[$h.name] -ge $since) { $state = 'Connected'; $weak = '' }
            $list[$h.name] = @{ state = $state; weak = $weak }
        }
        $list
    }
    function Connect-Host($name) {
        $h = $fakeHosts | Where-Object { $_.name -eq $name }
        $n = [int]$tried[$name]
        $tried[$name] = $n + 1
        $outcome = if ($n -lt @($h.attempts).Count) { "$(@($h.attempts)[$n])" } else { 'ok' }
        if ($outcome -eq 'ok') { $reconnectedAt[$name] = Get-Elapsed; return @{ kind = 'ok'; error = '' } }
        $words = @{
            weak = 'A general system error occurred: the password does not meet the requirements'
            busy = 'Another task is already in progress.'; auth = 'Cannot complete login due to an incorrect user name or password.'
            cert = 'Authenticity of the host''s SSL certificate is not verified.'; managed = 'The host is already being managed by vc99.example.test.'
        }
        if ($words.Contains($outcome)) { return @{ kind = $outcome; error = $words[$outcome] } }
        @{ kind = 'other'; error = $outcome }
    }
}
else {
    try {
        if (-not $rootBlob) { throw 'no ESXi root sign-in was given' }
        $rootPassword = (New-Object System.Management.Automation.PSCredential($RootUser, (ConvertTo-SecureString $rootBlob))).GetNetworkCredential().Password
        $credential = $null
        if ($CredentialFile) { $credential = Import-Clixml -LiteralPath $CredentialFile }
        elseif ($vcBlob) { $credential = New-Object System.Management.Automation.PSCredential($User, (ConvertTo-SecureString $vcBlob)) }
        Import-Module VMware.VimAutomation.Core -ErrorAction Stop
        $connect = @{ Server = $Server; ErrorAction = 'Stop' }
        if ($credential) { $connect.Credential = $credential }
        $vc = Connect-VIServer @connect
        $clusterObject = Get-Cluster -Name $Cluster -Server $vc | Select-Object -First 1
        if (-not $clusterObject) { throw "there is no cluster named '$Cluster' on $Server" }
    }
    catch {
        Send @{ t = 'error'; error = $_.Exception.Message; fatal = $true }
        exit 1
    }
    function Read-Hosts {
        $list = @{}
        foreach ($h in @(Get-VMHost -Location $clusterObject -Server $vc)) {
            $weak = ''
            if ("$($h.ConnectionState)" -eq 'Disconnected') {
                $weak = "$(@(Get-VIEvent -Entity $h -Start $started -MaxSamples 100 -Server $vc |
                    Where-Object { $_.FullFormattedMessage -match $WeakPattern } | ForEach-Object { $_.FullFormattedMessage }) | Select-Object -First 1)"
            }
            $list[$h.Name] = @{ state = "$($h.ConnectionState)"; weak = $weak }
        }
        $list
    }
    function Connect-Host($name) {
        $h = Get-VMHost -Name $name -Location $clusterObject -Server $vc
        $running = @(Get-Task -Status Running -Server $vc | Where-Object { $_.ObjectId -eq $h.Id })
        if ($running.Count -gt 0) { return @{ kind = 'busy'; error = "vCenter is running '$($running[0].Name)' on it" } }
        $spec = New-Object VMware.Vim.HostConnectSpec
        $spec.UserName = $RootUser
        $spec.Password = $rootPassword
        $spec.Force = $false
        try {
            $task = Get-View ($h.ExtensionData.ReconnectHost_Task($spec, $null)) -Server $vc
            while ("$($task.Info.State)" -in 'queued', 'running') { Start-Sleep -Seconds 2; $task.UpdateViewData('Info') }
            if ("$($task.Info.State)" -eq 'success') { return @{ kind = 'ok'; error = '' } }
            $fault = $task.Info.Error
            $text = "$($fault.LocalizedMessage)"
            $type = if ($fault.Fault) { $fault.Fault.GetType().Name } else { '' }
        }
        catch {
            $text = $_.Exception.Message
            $type = "$($_.Exception.GetType().Name) $text"
        }
        $kind = switch -Regex ("$type $text") {
            'InvalidLogin|incorrect user name or password' { 'auth'; break }
            'SSLVerifyFault|certificate' { 'cert'; break }
            'AlreadyBeingManaged|AlreadyConnected|already being managed' { 'managed'; break }
            $WeakPattern { 'weak'; break }
            default { 'other' }
        }
        @{ kind = $kind; error = $text }
    }
}

# --- The watch -------------------------------------------------------------------------------------------------------

function Test-Parent { [bool](Get-Process -Id $ParentId -ErrorAction SilentlyContinue) }

$watched = @{}
$ready = $false
$readFailed = $false
$authStopped = $false
while ($true) {
    if (-not (Test-Parent)) { exit 0 }
    try {
        $now = Get-Date
        $seen = Read-Hosts
        if ($readFailed) { Send @{ t = 'recovered' }; $readFailed = $false }
    }
    catch {
        if (-not $ready) { Send @{ t = 'error'; error = $_.Exception.Message; fatal = $true }; exit 1 }
        if (-not $readFailed) { Send @{ t = 'error'; error = $_.Exception.Message; fatal = $false }; $readFailed = $true }
        Start-Sleep -Seconds $PollSeconds
        continue
    }
    if (-not $ready) {
        $names = @($seen.Keys | Where-Object { $only.Count -eq 0 -or $only -contains $_ } | Sort-Object)
        $leftAlone = @($names | Where-Object { $seen[$_].state -eq 'Disconnected' })
        foreach ($n in $names) { $watched[$n] = @{ alone = $leftAlone -contains $n; since = $null; n = 0; next = $now; said = ''; done = $false } }
        Send @{ t = 'ready'; leftAlone = $leftAlone; hosts = $names.Count }
        $ready = $true
    }
    foreach ($name in @($watched.Keys | Sort-Object)) {
        $w = $watched[$name]
        if ($w.alone -or -not $seen.Contains($name)) { continue }
        $state = $seen[$name]
        if ($state.state -ne 'Disconnected') {
            # Back by other means: a person, or the host itself.
            if ($w.said -in 'seen', 'gaveup', 'stopped', 'auth') { Send @{ t = 'back'; host = $name } }
            $w.since = $null; $w.n = 0; $w.said = ''; $w.done = $false
            continue
        }
        if ($w.done) { continue }
        if (-not $w.since) { $w.since = $now }
        $weak = $state.weak
        if (-not $weak -and ($now - $w.since).TotalSeconds -lt $StaleSeconds) { continue }
        if ($authStopped) {
            # After a refused root sign-in no host is tried again: it goes to a person.
            Send @{ t = 'fail'; host = $name; n = $w.n; of = $Attempts; kind = 'auth'; error = 'the root sign-in was refused on another host' }
            $w.said = 'auth'; $w.done = $true
            continue
        }
        if (-not $w.said) {
            $why = if ($weak) { 'weak' } else { 'stale' }
            Send @{ t = 'seen'; host = $name; why = $why; error = $weak }
            $w.said = 'seen'
        }
        if ($now -lt $w.next) { continue }
        $result = Connect-Host $name
        if ($result.kind -eq 'busy') {
            Send @{ t = 'fail'; host = $name; n = $w.n; of = $Attempts; kind = 'busy'; error = $result.error }
            $w.next = $now.AddSeconds($PollSeconds)
            continue
        }
        $w.n++
        Send @{ t = 'try'; host = $name; n = $w.n; of = $Attempts }
        switch ($result.kind) {
            'ok' { Send @{ t = 'ok'; host = $name; n = $w.n }; $w.said = 'ok'; $w.done = $true }
            'auth' { Send @{ t = 'stopped'; host = $name; error = $result.error }; $w.said = 'stopped'; $w.done = $true; $authStopped = $true }
            { $_ -in 'cert', 'managed' } { Send @{ t = 'gaveup'; host = $name; n = $w.n; kind = $result.kind; error = $result.error }; $w.said = 'gaveup'; $w.done = $true }
            default {
                if ($w.n -ge $Attempts) {
                    Send @{ t = 'gaveup'; host = $name; n = $w.n; kind = $result.kind; error = $result.error }
                    $w.said = 'gaveup'; $w.done = $true
                }
                else {
                    Send @{ t = 'fail'; host = $name; n = $w.n; of = $Attempts; kind = $result.kind; error = $result.error }
                    $w.next = (Get-Date).AddSeconds($GapSeconds)
                }
            }
        }
    }
    Start-Sleep -Seconds $PollSeconds
}

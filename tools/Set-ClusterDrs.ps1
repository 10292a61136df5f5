<#
.SYNOPSIS
    Reads, sets for a run, and puts back one cluster's DRS level, its DRS rules and its VM overrides, for the window.
    Prints one line: @@DRS {json}.
.DESCRIPTION
    Runs under Windows PowerShell 5.1 and PowerShell 7, against vCenter through PowerCLI. DRS itself is never switched
    off or on.
    -Action check     read only: enabled, level, the rules that are on (keep together, keep apart, VMs to hosts) and the
                      VM overrides that stop a VM moving by itself (Disabled, Manual, Partially automated).
    -Action automate  with -Exact: change exactly what is listed. -Level (left out when it was fullyAutomated) sets the
                      level to fullyAutomated; -Rules (rule keys) are switched off; -Vms (tokens "<vm key>=<was>") are set
                      to fully automated. Answers what this call changed. If DRS is off now, nothing is changed.
    -Action restore   puts back -Level, switches -Rules back on and sets each -Vms token back to its "was". Rules and
                      VMs no longer there are listed in missing and missingVms.
    On success: {"ok":true,"enabled","level","changed","was","rules":[{key,name,kind}],"vms":[{key,name,was,token}],
    "alreadyOff","missing":[],"missingVms":[]}. On failure: {"ok":false,"error","missing","missingVms","leftLevel",
    "leftRules":[keys still off],"leftVms":[vm keys still changed]}; a failed automate first undoes what it changed.
    The vCenter sign-in is one line on standard input (the password as ConvertFrom-SecureString writes it) for -User,
    or -CredentialFile, an Export-Clixml of a [pscredential]. PowerCLI's own certificate setting applies.

    -Fake <file> reads and writes this JSON file in place of vCenter (the test setting DrsFake); no PowerCLI, no sign-in:
    {"clusters":{"<cluster>":{"enabled":true,"level":"manual",
        "rules":[{"key":101,"name":"...","kind":"keep together","enabled":true}],
        "vms":[{"key":"vm-12","name":"...","level":"manual"}],
        "fail":{"automate":"<error text>","restore":"<error text>"},
        "delaySeconds":{"check":0,"automate":0,"restore":0}}}}
    A VM's level is disabled, manual, partiallyAutomated or fullyAutomated. "fail" makes that action fail once the level
    is handled, before the first rule or VM; "delaySeconds" makes the action wait first. A write replaces only this
    cluster's entry, under a lock across processes, so lanes setting several clusters at once may share one file.
#>
param(
    [Parameter(Mandatory = $true)][ValidateSet('check', 'automate', 'restore')][string]$Action,
    [Parameter(Mandatory = $true)][string]$Server,
    [Parameter(Mandatory = $true)][string]$Cluster,
    [string]$User = '',
    [string]$Level = '',
    [string]$Rules = '',
    [string]$Vms = '',
    [switch]$Exact,
    [string]$CredentialFile = '',
    [string]$Fake = ''
)

$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)
# Windows PowerShell 5.1 would otherwise write an array as {"value":[...],"Count":n}.
Remove-TypeData System.Array -ErrorAction SilentlyContinue

function Send($result) {
    [Console]::Out.WriteLine('@@DRS ' + (ConvertTo-Json -InputObject $result -Compress -Depth 6))
}

$blob = [Console]::In.ReadLine()

# --- The cluster, read and changed either in the -Fake file or in vCenter ------------------------------------------

if ($Fake) {
    # Every read and write of the file is held under one lock across processes, so lanes that set their clusters at
    # once keep each other's changes.
    $fakeLock = [System.Threading.Mutex]::new($false, 'DordatraDrsFake' + ((Resolve-Path -LiteralPath $Fake).Path -replace '[^A-Za-z0-9]', ''))
    function Use-Fake([scriptblock]$Do) { [void]$fakeLock.WaitOne(); try { & $Do } finally { $fakeLock.ReleaseMutex() } }
    $store = Use-Fake { Get-Content -Raw -LiteralPath $Fake | ConvertFrom-Json }
    $fakeCluster = $store.clusters.$Cluster
    if (-not $fakeCluster) { Send @{ ok = $false; error = "there is no cluster named '$Cluster' in $Fake" }; exit 1 }
    if ($fakeCluster.delaySeconds -and $fakeCluster.delaySeconds.$Action) { Start-Sleep -Seconds $fakeCluster.delaySeconds.$Action }
    # The file as it is now, with only this cluster's entry replaced.
    function Save {
        Use-Fake {
            $now = Get-Content -Raw -LiteralPath $Fake | ConvertFrom-Json
            $now.clusters.$Cluster = $fakeCluster
            $now | ConvertTo-Json -Depth 10 | Set-Content -LiteralPath $Fake -Encoding UTF8
        }
    }
    function Read-Drs {
        @{
            enabled = [bool]$fakeCluster.enabled; level = "$($fakeCluster.level)"
            rules = @($fakeCluster.rules | Where-Object { $_ } | ForEach-Object { @{ key = [int]$_.key; name = $_.name; kind = $_.kind; enabled = [bool]$_.enabled } })
            vms = @($fakeCluster.vms | Where-Object { $_ } | ForEach-Object { @{ key = $_.key; name = $_.name; level = $_.level } })
        }
    }
    function Set-Level($to) { $fakeCluster.level = $to; Save }
    function Set-Rule($key, $on) { ($fakeCluster.rules | Where-Object { [int]$_.key -eq $key }).enabled = $on; Save }
    function Set-Vm($key, $to) { ($fakeCluster.vms | Where-Object { $_.key -eq $key }).level = $to; Save }
    function Test-Fail {
        if ($fakeCluster.fail -and $fakeCluster.fail.$Action) { throw $fakeCluster.fail.$Action }
    }
}
else {
    try {
        $credential = $null
        if ($CredentialFile) { $credential = Import-Clixml -LiteralPath $CredentialFile }
        elseif ($blob) { $credential = New-Object System.Management.Automation.PSCredential($User, (ConvertTo-SecureString $blob)) }
        Import-Module VMware.VimAutomation.Core -ErrorAction Stop
        $connect = @{ Server = $Server; ErrorAction = 'Stop' }
        if ($credential) { $connect.Credential = $credential }
        $vc = Connect-VIServer @connect
        $found = @(Get-Cluster -Name $Cluster -Server $vc)
        if ($found.Count -ne 1) {
            $why = if ($found.Count -eq 0) { "there is no cluster named '$Cluster' on $Server" } else { "$Server has $($found.Count) clusters named '$Cluster'" }
            Send @{ ok = $false; error = $why }
            exit 1
        }
    }
    catch {
        Send @{ ok = $false; error = "$Server could not be read: $($_.Exception.Message)" }
        exit 1
    }
    function Get-Me { Get-Cluster -Id $found[0].Id -Server $vc }
    function Read-Drs {
        $me = Get-Me
        $kinds = @{ VMAffinity = 'keep together'; VMAntiAffinity = 'keep apart' }
        $list = @(Get-DrsRule -Cluster $me -Server $vc | Where-Object { $kinds.ContainsKey("$($_.Type)") } | ForEach-Object {
                @{ key = [int]$_.ExtensionData.Key; name = $_.Name; kind = $kinds["$($_.Type)"]; enabled = [bool]$_.Enabled; rule = $_ } })
        $list += @(Get-DrsVMHostRule -Cluster $me -Server $vc | ForEach-Object {
                @{ key = [int]$_.ExtensionData.Key; name = $_.Name; kind = 'VMs to hosts'; enabled = [bool]$_.Enabled; rule = $_; vmHost = $true } })
        $overrides = @($me.ExtensionData.ConfigurationEx.DrsVmConfig | Where-Object { $_ } | ForEach-Object {
                $vmLevel = if ($_.Enabled -eq $false) { 'disabled' } else { "$($_.Behavior)" }
                @{ key = $_.Key.Value; name = (Get-View -Id $_.Key -Property Name -Server $vc).Name; level = $vmLevel; ref = $_.Key } })
        @{ enabled = [bool]$me.DrsEnabled; level = "$($me.DrsAutomationLevel)"; rules = $list; vms = $overrides }
    }
    function Set-Level($to) { Set-Cluster -Cluster (Get-Me) -DrsAutomationLevel $to -Confirm:$false | Out-Null }
    function Set-Rule($key, $on) {
        $r = $state.rules | Where-Object { $_.key -eq $key }
        if ($r.vmHost) { Set-DrsVMHostRule -Rule $r.rule -Enabled:$on -Confirm:$false | Out-Null }
        else { Set-DrsRule -Rule $r.rule -Enabled:$on -Confirm:$false | Out-Null }
    }
    function Set-Vm($key, $to) {
        $info = New-Object VMware.Vim.ClusterDrsVmConfigInfo
        $info.Key = ($state.vms | Where-Object { $_.key -eq $key }).ref
        $info.Enabled = $to -ne 'disabled'
        if ($to -ne 'disabled') { $info.Behavior = $to }
        $edit = New-Object VMware.Vim.ClusterDrsVmConfigSpec
        $edit.Operation = 'edit'
        $edit.Info = $info
        $spec = New-Object VMware.Vim.ClusterConfigSpecEx
        $spec.DrsVmConfigSpec = @($edit)
        (Get-Me).ExtensionData.ReconfigureComputeResource($spec, $true)
    }
    function Test-Fail { }
}

function Test-Full($text) { $text -eq 'fullyAutomated' }

function Out-Rule($r) { @{ key = $r.key; name = $r.name; kind = $r.kind } }

# --- The actions -----------------------------------------------------------------------------------------------------

$wantRules = @($Rules -split ',' | Where-Object { $_ } | ForEach-Object { [int]$_ })
$wantVms = @($Vms -split ',' | Where-Object { $_ } | ForEach-Object { $key, $was = $_ -split '=', 2; @{ key = $key; was = $was } })

try { $state = Read-Drs }
catch { Send @{ ok = $false; error = "DRS on '$Cluster' could not be read: $($_.Exception.Message)" }; exit 1 }

if ($Action -eq 'check') {
    $vmsIn = @($state.vms | Where-Object { -not (Test-Full $_.level) } | ForEach-Object {
            @{ key = $_.key; name = $_.name; was = $_.level; token = "$($_.key)=$($_.level)" } })
    Send @{ ok = $true; enabled = $state.enabled; level = $state.level; changed = $false; was = $state.level
        rules = @($state.rules | Where-Object { $_.enabled } | ForEach-Object { Out-Rule $_ }); vms = $vmsIn
        alreadyOff = 0; missing = @(); missingVms = @() }
    exit 0
}

$missing = @($wantRules | Where-Object { $k = $_; -not ($state.rules | Where-Object { $_.key -eq $k }) })
$missingVms = @($wantVms | Where-Object { $k = $_.key; -not ($state.vms | Where-Object { $_.key -eq $k }) } | ForEach-Object { $_.key })

if ($Action -eq 'automate') {
    if (-not $state.enabled) {
        Send @{ ok = $true; enabled = $false; level = $state.level; changed = $false; was = $state.level; rules = @(); vms = @()
            alreadyOff = 0; missing = $missing; missingVms = $missingVms }
        exit 0
    }
    $levelSet = $false
    $rulesOff = New-Object System.Collections.ArrayList
    $vmsSet = New-Object System.Collections.ArrayList
    $alreadyOff = 0
    try {
        if ($Level -and -not (Test-Full $state.level)) { Set-Level 'fullyAutomated'; $levelSet = $true }
        Test-Fail
        foreach ($r in @($state.rules | Where-Object { $wantRules -contains $_.key })) {
            if (-not $r.enabled) { $alreadyOff++; continue }
            Set-Rule $r.key $false
            [void]$rulesOff.Add($r)
        }
        foreach ($v in @($state.vms | Where-Object { $k = $_.key; $wantVms | Where-Object { $_.key -eq $k } })) {
            if (Test-Full $v.level) { continue }
            Set-Vm $v.key 'fullyAutomated'
            [void]$vmsSet.Add($v)
        }
    }
    catch {
        # Undo what this call changed; whatever cannot be undone is reported as left.
        $error1 = $_.Exception.Message
        $leftRules = New-Object System.Collections.ArrayList
        $leftVms = New-Object System.Collections.ArrayList
        foreach ($v in $vmsSet) { try { Set-Vm $v.key $v.level } catch { [void]$leftVms.Add($v.key) } }
        foreach ($r in $rulesOff) { try { Set-Rule $r.key $true } catch { [void]$leftRules.Add($r.key) } }
        $leftLevel = $false
        if ($levelSet) { try { Set-Level $state.level } catch { $leftLevel = $true } }
        Send @{ ok = $false; error = $error1; missing = $missing; missingVms = $missingVms
            leftLevel = $leftLevel; leftRules = @($leftRules); leftVms = @($leftVms) }
        exit 1
    }
    $changed = $levelSet -or $rulesOff.Count -gt 0 -or $vmsSet.Count -gt 0
    $level = if ($levelSet) { 'fullyAutomated' } else { $state.level }
    Send @{ ok = $true; enabled = $true; level = $level; changed = $changed; was = $state.level
        rules = @($rulesOff | ForEach-Object { Out-Rule $_ })
        vms = @($vmsSet | ForEach-Object { @{ key = $_.key; name = $_.name; was = $_.level; token = "$($_.key)=$($_.level)" } })
        alreadyOff = $alreadyOff; missing = $missing; missingVms = $missingVms }
    exit 0
}

# restore
$leftLevel = [bool]$Level
$leftRules = New-Object System.Collections.ArrayList
foreach ($r in @($state.rules | Where-Object { $wantRules -contains $_.key -and -not $_.enabled })) { [void]$leftRules.Add($r.key) }
$leftVms = New-Object System.Collections.ArrayList
foreach ($v in $wantVms) { if ($missingVms -notcontains $v.key -and ($state.vms | Where-Object { $_.key -eq $v.key }).level -ne $v.was) { [void]$leftVms.Add($v.key) } }
try {
    if ($Level) {
        if ($state.level -ne $Level) { Set-Level $Level }
        $leftLevel = $false
    }
    Test-Fail
    foreach ($r in @($state.rules | Where-Object { $wantRules -contains $_.key })) {
        if (-not $r.enabled) { Set-Rule $r.key $true }
        $leftRules.Remove($r.key)
    }
    foreach ($v in $wantVms) {
        if ($missingVms -contains $v.key) { continue }
        if (($state.vms | Where-Object { $_.key -eq $v.key }).level -ne $v.was) { Set-Vm $v.key $v.was }
        $leftVms.Remove($v.key)
    }
}
catch {
    Send @{ ok = $false; error = $_.Exception.Message; missing = $missing; missingVms = $missingVms
        leftLevel = $leftLevel; leftRules = @($leftRules); leftVms = @($leftVms) }
    exit 1
}
Send @{ ok = $true; enabled = $state.enabled; level = $(if ($Level) { $Level } else { $state.level }); changed = $true; was = $state.level
    rules = @(); vms = @(); alreadyOff = 0; missing = $missing; missingVms = $missingVms }
exit 0

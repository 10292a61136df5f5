<#
.SYNOPSIS
    Stand-in for the operations team's Invoke-AutoDeployFirmwareBatchControl.ps1: upgrade mode 1 restarts a cluster's
    hosts onto their Autodeploy image, mode 2 puts UCS firmware on them through Intersight; a few hosts at a time.

.DESCRIPTION
    For the tests and the self-test; it changes nothing anywhere. vCenter, its clusters, their hosts, capacity and
    Autodeploy images are read from stubs/inventory.json. It goes through the real script's menus and prompts
    (upgrade mode, vCenter, the cluster grid, run mode, batch mode, next action), its two sign-ins, its key lines
    and its Add-SummaryRecord records, and ends with its own words. A host left out of -HostNames is excluded from
    the run; a host that is NotResponding or Disconnected is asked about. -Answers answers the prompts, the
    cluster grid (a row number) and the keys in turn, in place of the console, for runs where no one types.
    Exit code 0 when the run ended or stopped safely, 1 on an error.
#>
param(
    [string[]]$HostNames,
    [string[]]$Answers
)

# The capacity rule for Auto batches, read by the window too.
$ResourceSafetyBuffer = 0.85
$MinimumCpuHeadroomPercentAfterBatch = 10
$MinimumMemoryHeadroomPercentAfterBatch = 10

$inventory = Get-Content -Raw ([IO.Path]::Combine($PSScriptRoot, '..', 'stubs', 'inventory.json')) | ConvertFrom-Json
$given = New-Object System.Collections.Queue
foreach ($a in $Answers) { $given.Enqueue($a) }
$summary = New-Object System.Collections.ArrayList

function Add-SummaryRecord {
    param([string]$Stage, [string]$Batch = '', [string]$HostName = '', [string]$Action = '', [string]$Result = '', [string]$Details = '')
    [void]$summary.Add([pscustomobject]@{ Stage = $Stage; Batch = $Batch; HostName = $HostName; Action = $Action; Result = $Result; Details = $Details })
}

function Ask([string]$Prompt) {
    if ($given.Count -gt 0) { $a = [string]$given.Dequeue(); Write-Host "${Prompt}: $a"; return $a }
    Read-Host $Prompt
}

function Wait-Key([string]$Keys) {
    if ($given.Count -gt 0) { return ([string]$given.Dequeue()).ToUpper() }
    while ($true) {
        $k = "$([Console]::ReadKey($true).KeyChar)".ToUpper()
        if ($Keys.Contains($k)) { return $k }
    }
}

function Write-Menu([string]$Title, [string[]]$Options) {
    Write-Host ''
    Write-Host $Title -ForegroundColor Cyan
    for ($i = 0; $i -lt $Options.Count; $i++) { Write-Host "  $($i + 1)) $($Options[$i])" }
}

function Stop-Safely([string]$Stage, [string]$Why) {
    Add-SummaryRecord -Stage $Stage -Action 'Exit' -Result 'Exited' -Details $Why
    Write-Host "SAFE EXIT REQUESTED: $Why" -ForegroundColor Yellow
    Write-Host 'STOPPED SAFELY' -ForegroundColor Yellow
    exit 0
}

# How many hosts may be out at once: the most, up to half the cluster, that leave the headroom the rule asks for.
function Get-BatchSize($list) {
    $size = 1
    for ($k = 2; $k -le [Math]::Floor($list.Count / 2); $k++) {
        $left = @($list | Select-Object -Skip $k)
        $cpu = ($left | Measure-Object cpuTotal -Sum).Sum * $ResourceSafetyBuffer
        $mem = ($left | Measure-Object memTotal -Sum).Sum * $ResourceSafetyBuffer
        $cpuUsed = ($list | Measure-Object cpuUsed -Sum).Sum
        $memUsed = ($list | Measure-Object memUsed -Sum).Sum
        if ($cpu -le 0 -or $mem -le 0) { break }
        if ((($cpu - $cpuUsed) / $cpu * 100) -lt $MinimumCpuHeadroomPercentAfterBatch) { break }
        if ((($mem - $memUsed) / $mem * 100) -lt $MinimumMemoryHeadroomPercentAfterBatch) { break }
        $size = $k
    }
    $size
}

Write-Host 'AUTODEPLOY / FIRMWARE BATCH CONTROL' -ForegroundColor Cyan
Write-Menu 'Select upgrade mode:' @('ESXi upgrade only: hosts restart onto their Autodeploy image', 'UCS firmware upgrade through Intersight')
$mode = Ask 'Select upgrade mode (1-2)'
if ($mode -ne '1' -and $mode -ne '2') { Write-Host "There is no upgrade mode '$mode'." -ForegroundColor Red; exit 1 }

$vcName = Ask 'Enter vCenter FQDN or IP'
$vc = $inventory.vcenters | Where-Object { $_.name -eq $vcName }
if (-not $vc) { Write-Host "Could not connect to vCenter '$vcName'." -ForegroundColor Red; exit 1 }
$vcCred = Get-Credential -Message "vCenter account for $vcName"
if (-not $vcCred) { Stop-Safely 'SafeExit' 'No vCenter sign-in was given; nothing was done.' }
Write-Host "Connected to vCenter $vcName" -ForegroundColor Green

while ($true) {
    $rows = @(foreach ($dc in $vc.datacenters) {
        foreach ($c in $dc.clusters) { [pscustomobject]@{ Name = $c.name; Datacenter = $dc.name; VCenter = $vcName; Hosts = @($c.hosts).Count } }
    })
    if ($given.Count -gt 0) { $pick = $rows[[int]$given.Dequeue() - 1] }
    else { $pick = $rows | Out-GridView -Title "Select the cluster to work on in $vcName" -OutputMode Single }
    if (-not $pick) { Stop-Safely 'SafeExit' 'No cluster was picked; nothing was done.' }
    $cluster = ($vc.datacenters | Where-Object { $_.name -eq $pick.Datacenter }).clusters | Where-Object { $_.name -eq $pick.Name }
    Write-Host "Cluster: $($pick.Name)"
    Add-SummaryRecord -Stage 'Scope' -HostName '' -Details $pick.Name

    Write-Menu 'Select run mode:' @('LIVE run: hosts are changed', 'Dry run: nothing is changed', 'Exit')
    $run = Ask 'Select run mode (1-3)'
    if ($run -ne '1' -and $run -ne '2') { Stop-Safely 'SafeExit' "Exit chosen at the run mode; nothing was done to $($pick.Name)." }
    $live = $run -eq '1'
    if ($live) { Write-Host 'Run mode: LIVE' -ForegroundColor Yellow } else { Write-Host 'Run mode: DRY RUN (nothing is changed)' }

    Write-Menu 'Select batch mode:' @('Auto: as many hosts at once as the cluster''s capacity allows', 'One host at a time', 'Exit')
    $batchMode = Ask 'Select batch mode (1-3)'
    if ($batchMode -ne '1' -and $batchMode -ne '2') { Stop-Safely 'SafeExit' "Exit chosen at the batch mode; no host of $($pick.Name) was touched." }

    $root = Get-Credential -Message "ESXi root password for cluster '$($pick.Name)'" -UserName root
    if (-not $root) {
        Add-SummaryRecord -Stage 'Stop' -Action 'Exit' -Result 'Cancelled' -Details "No ESXi root password for $($pick.Name); no host was touched."
    }
    else {
        $image = $cluster.image
        if (-not $image) { $image = Ask "Image profile for $($pick.Name)" }
        $hosts = @()
        foreach ($h in $cluster.hosts) {
            if ($HostNames -and $HostNames -notcontains $h.name) {
                Add-SummaryRecord -Stage 'Scope' -HostName $h.name -Action 'Exclude from run' -Result 'Skipped' -Details 'Not named in -HostNames.'
            }
            else { $hosts += $h }
        }
        $size = 1
        if ($batchMode -eq '1') { $size = Get-BatchSize @($cluster.hosts | Where-Object { $_.state -eq 'Connected' }) }
        $batches = [Math]::Ceiling($hosts.Count / $size)
        $runWords = 'dry run'
        if ($live) { $runWords = 'LIVE' }
        Add-SummaryRecord -Stage 'RunStart' -Details "$($pick.Name): $($hosts.Count) host(s), $size at a time, $runWords, target $image"

        for ($b = 1; $b -le $batches; $b++) {
            foreach ($h in @($hosts | Select-Object -Skip (($b - 1) * $size) -First $size)) {
                $n = $h.name
                if (-not $live) {
                    if ($mode -eq '2') { Add-SummaryRecord -Stage 'IntersightAcceptReboot' -Batch $b -HostName $n -Action 'Accept pending reboot' -Result 'DryRun' -Details 'Would accept the staged firmware and restart.' }
                    else { Add-SummaryRecord -Stage 'HostProfileCompliance' -Batch $b -HostName $n -Action 'Check host profile' -Result 'DryRun' -Details "Would restart onto $image." }
                    Add-SummaryRecord -Stage 'RollingProgress' -Batch $b -HostName $n -Action 'Host done' -Result 'Completed' -Details 'Dry run.'
                    continue
                }
                $enter = 'Entered'
                if ($h.state -eq 'Maintenance') { $enter = 'AlreadyIn' }
                if ($h.state -eq 'NotResponding' -or $h.state -eq 'Disconnected') {
                    Write-Host "$n is $($h.state)." -ForegroundColor Yellow
                    Write-Host '  C - Continue without it'
                    Write-Host '  O - Override: take it anyway'
                    Write-Host '  X - Exit safely'
                    $choice = (Ask "What now for $n [C/O/X]").ToUpper()
                    if ($choice -eq 'X') { Stop-Safely 'Stop' "Exit chosen at $n." }
                    if ($choice -ne 'O') {
                        Add-SummaryRecord -Stage 'Scope' -Batch $b -HostName $n -Action 'Exclude from run' -Result 'Skipped' -Details "$($h.state); left out."
                        continue
                    }
                    $enter = 'Overridden'
                }
                Write-Host "Requesting Maintenance mode for '$n'"
                Add-SummaryRecord -Stage 'EnterMaintenance' -Batch $b -HostName $n -Action 'Enter Maintenance mode' -Result $enter -Details 'VMs moved off.'
                if ($mode -eq '2') { Add-SummaryRecord -Stage 'IntersightAcceptReboot' -Batch $b -HostName $n -Action 'Accept pending reboot' -Result 'Accepted' -Details 'Staged firmware accepted; the blade restarts.' }
                else { Add-SummaryRecord -Stage 'Reconnect' -Batch $b -HostName $n -Action 'Restart host' -Result 'Sent' -Details "Restarting onto $image." }
                Add-SummaryRecord -Stage 'Reconnect' -Batch $b -HostName $n -Action 'Wait for the host' -Result 'Reconnected' -Details 'Back in vCenter.'
                Add-SummaryRecord -Stage 'HostProfileComplianceSettle' -Batch $b -HostName $n -Action 'Let it settle' -Result 'Waited' -Details ''
                Add-SummaryRecord -Stage 'HostProfileCompliance' -Batch $b -HostName $n -Action 'Check host profile' -Result 'Compliant' -Details ''
                Add-SummaryRecord -Stage 'ExitMaintenance' -Batch $b -HostName $n -Action 'Exit Maintenance mode' -Result 'Sent' -Details ''
                Add-SummaryRecord -Stage 'PostChangeVerification' -Batch $b -HostName $n -Action 'Verify' -Result 'Checked' -Details "$n on $image (on target); outstanding: None"
                Add-SummaryRecord -Stage 'RollingProgress' -Batch $b -HostName $n -Action 'Host done' -Result 'Completed' -Details ''
            }
            if ($live -and $b -lt $batches) {
                Write-Host "Batch $b of $batches is back in service. Press C to continue, or E to exit safely."
                if ((Wait-Key 'CE') -eq 'E') { Stop-Safely 'SafeExit' "Exit chosen after batch $b of $batches in $($pick.Name)." }
            }
        }
        Add-SummaryRecord -Stage 'ClusterComplete' -Action 'Cluster done' -Result 'Completed' -Details "$($pick.Name): $($hosts.Count) host(s)"
    }

    do {
        Write-Host ''
        Write-Host 'STEP 27 - COMPLETE SCRIPT / NEXT ACTION' -ForegroundColor Cyan
        Write-Host '  1) Work on another cluster'
        Write-Host '  2) Show the run summary'
        Write-Host '  3) Exit'
        $next = Ask 'Select next action (1-3)'
        if ($next -eq '2') { foreach ($r in $summary) { Write-Host "$($r.Stage)  $($r.HostName)  $($r.Action)  $($r.Result)  $($r.Details)" } }
    } while ($next -eq '2')
    if ($next -ne '1') { break }
}
Write-Host 'Done.' -ForegroundColor Green
exit 0

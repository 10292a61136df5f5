<#
.SYNOPSIS
    Stand-in for the operations team's Invoke-VvfVCenterUpgrade.ps1, which patches every vCenter of an Enhanced Linked
    Mode group from an ISO, one per round, with a group snapshot before each round.

.DESCRIPTION
    For the tests and the self-test; it changes nothing but files in its log folder. The vCenters, their versions,
    VMs and hosts, and the ISOs on the datastores are read from stubs/inventory.json. It takes the parameters the
    window starts the real script with and prints its phase titles, plan, findings, Set-NodeStage stages and RESULT
    line. A passing dry run writes dryrun-<short name>.json (CsvSha256, IsoPath, Time) in the log folder; a live run
    keeps upgrade-state-<short name>.json there until it ends, stops at a safe point when a STOP file appears there,
    and carries on from that file with -Resume. A vCenter VM not on the ESXi host given for it fails its round, which
    asks Retry/Cancel and then whether to roll back. Exit code 0 when passed or upgraded, 2 when stopped safely, else 1.
#>
param(
    [string]$VCenterCsvText,
    [string]$IsoPath,
    [string]$LogFolder = (Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'VCenterUpgrade'),
    [switch]$Resume,
    [string]$SshClient = 'Plink',
    [string]$PlinkPath,
    [switch]$StrictCertificates,
    [switch]$DryRun,
    [string]$ConfirmVCenter,
    [string]$SshFinalState = 'Disable',
    [pscredential]$EsxiCredential,
    [pscredential]$VCenterRootCredential,
    [pscredential]$SsoCredential
)

$inventory = Get-Content -Raw ([IO.Path]::Combine($PSScriptRoot, '..', 'stubs', 'inventory.json')) | ConvertFrom-Json

function Set-NodeStage {
    param($Node, [string]$Stage, [string]$Detail = '', [string]$Percent = '')
    $percentText = ''
    if ($Percent -ne '') { $percentText = " $Percent%" }
    Write-Host "  [$($Node.Name)] $Stage $Detail$percentText" -ForegroundColor DarkGray
}

function Write-Phase([string]$Title) {
    Write-Host ('=' * 64)
    Write-Host $Title -ForegroundColor Cyan
}

function Get-ShortName([string]$Name) {
    if ($Name -match '^\d{1,3}(\.\d{1,3}){3}$') { return $Name }
    $Name.Split('.')[0]
}

function Stop-Run([string]$Result, [int]$Code) {
    Write-Host "SSH set to $SshFinalState on every vCenter." -ForegroundColor DarkGray
    Write-Host "RESULT: $Result (exit code $Code)"
    exit $Code
}

$rows = @(ConvertFrom-Csv $VCenterCsvText)
if ($rows.Count -eq 0) { Write-Host 'No vCenters were given (-VCenterCsvText).' -ForegroundColor Red; exit 1 }
$null = New-Item -ItemType Directory -Force -Path $LogFolder
$short = Get-ShortName $rows[0].VCenter
$stateFile = Join-Path $LogFolder "upgrade-state-$short.json"
$stopFile = Join-Path $LogFolder 'STOP'

Write-Phase '1. Checks'
$errors = 0
$nodes = @()
foreach ($row in $rows) {
    $info = $inventory.vcenters | Where-Object { $_.name -eq $row.VCenter }
    $iso = $row.IsoPath
    if (-not $iso) { $iso = $IsoPath }
    if (-not $info) { Write-Host "[Error  ] vCenter is not reachable ($($row.VCenter))" -ForegroundColor Red; $errors++; continue }
    $node = [pscustomobject]@{ Name = $row.VCenter; EsxiHost = $row.EsxiHost; Vm = $info.vm; Host = $info.host; Version = $info.version; Target = ''; Iso = $iso }
    Write-Host "$($node.Name) runs vCenter Server $($info.version) build $($info.build)"
    if ($iso -match '(\d+\.\d+\.\d+)') { $node.Target = $Matches[1] }
    if (-not $iso -and -not $Resume) { Write-Host "[Error  ] No ISO was given ($($node.Name))" -ForegroundColor Red; $errors++ }
    elseif ($iso -and $inventory.isos -notcontains ($iso -split '[\\/\]]')[-1].Trim()) { Write-Host "[Error  ] ISO $iso is not on a datastore ($($node.Name))" -ForegroundColor Red; $errors++ }
    elseif ($node.Target -eq $info.version) { Write-Host "[Warning] Already on $($info.version); it is skipped ($($node.Name))" -ForegroundColor Yellow }
    if ($node.EsxiHost -ne $info.host) { Write-Host "[Warning] VM $($info.vm) runs on $($info.host), not on $($node.EsxiHost) ($($node.Name))" -ForegroundColor Yellow }
    $nodes += $node
}
if (-not $DryRun -and $ConfirmVCenter -ne $short) { Write-Host "[Error  ] -ConfirmVCenter must be $short for a real run ($($rows[0].VCenter))" -ForegroundColor Red; $errors++ }
Write-Host "[Info   ] SSH is turned on for the checks ($(($nodes | ForEach-Object { $_.Name }) -join ', '))"

Write-Phase '2. Plan'
$i = 0
foreach ($node in $nodes) { $i++; Write-Host "$i. $($node.Name)  (VM $($node.Vm) on $($node.Host))  $($node.Version) -> $($node.Target)" }

if ($DryRun) {
    Write-Phase '3. Dry run'
    foreach ($node in $nodes) {
        if (-not $node.Iso) { continue }
        Set-NodeStage -Node $node -Stage 'IsoMounted' -Detail $node.Iso
        Set-NodeStage -Node $node -Stage 'IsoValid' -Detail "vCenter Server $($node.Target)"
        Set-NodeStage -Node $node -Stage 'IsoUnmounted'
    }
    if ($errors -gt 0) { Stop-Run 'DryRunFailed' 1 }
    # The list's hash as the window makes it: LF line ends, each line right-trimmed, no blank lines at either end.
    $lines = ($VCenterCsvText -replace "`r`n", "`n" -replace "`r", "`n").Split("`n") | ForEach-Object { $_.TrimEnd() }
    $bytes = [Text.Encoding]::UTF8.GetBytes(($lines -join "`n").Trim("`n"))
    $sha = [BitConverter]::ToString([Security.Cryptography.SHA256]::Create().ComputeHash($bytes)).Replace('-', '')
    $record = [ordered]@{ CsvSha256 = $sha; IsoPath = $IsoPath; Time = (Get-Date).ToString('o') }
    $record | ConvertTo-Json | Set-Content -Path (Join-Path $LogFolder "dryrun-$short.json") -Encoding UTF8
    Stop-Run 'DryRunPassed' 0
}

if ($errors -gt 0) { Stop-Run 'NotStarted' 1 }
if ((Test-Path $stateFile) -ne [bool]$Resume) {
    if ($Resume) { Write-Host "There is no stopped upgrade to resume ($stateFile)." -ForegroundColor Red }
    else { Write-Host "An upgrade of these vCenters stopped part way ($stateFile). Run with -Resume to carry it on." -ForegroundColor Red }
    Stop-Run 'NotStarted' 1
}
$done = @()
if ($Resume) { $done = @((Get-Content -Raw $stateFile | ConvertFrom-Json).Done) }
$todo = @($nodes | Where-Object { $done -notcontains $_.Name -and $_.Target -ne $_.Version })
$round = 0
foreach ($node in $todo) {
    $round++
    @{ Done = @($done) } | ConvertTo-Json | Set-Content -Path $stateFile -Encoding UTF8
    if (Test-Path $stopFile) {
        Remove-Item $stopFile
        Write-Host "STOPPED SAFELY at a controlled checkpoint: the STOP file was found before round $round. Run again with -Resume to carry on." -ForegroundColor Yellow
        Stop-Run 'StoppedSafely' 2
    }
    Write-Phase "7.$round Round $round of $($todo.Count): $($node.Name)"
    foreach ($n in $nodes) { Set-NodeStage -Node $n -Stage 'ShuttingDown' -Detail 'for the group snapshot' }
    foreach ($n in $nodes) { Set-NodeStage -Node $n -Stage 'Snapshotted' }
    foreach ($n in $nodes) { Set-NodeStage -Node $n -Stage 'PoweringOn' }
    while ($node.EsxiHost -ne $node.Host) {
        Set-NodeStage -Node $node -Stage 'Failed' -Detail "VM $($node.Vm) is not on $($node.EsxiHost)"
        $again = Read-Host "Round $round failed for $($node.Name). R to retry, C to cancel [R/C]"
        if ($again -eq 'R') { continue }
        if ((Read-Host 'Roll every vCenter back to the first snapshot of this upgrade? (yes/no)') -eq 'yes') {
            foreach ($n in $nodes) { Set-NodeStage -Node $n -Stage 'ShuttingDown' -Detail 'for the rollback' }
            foreach ($n in $nodes) { Set-NodeStage -Node $n -Stage 'Reverted' }
            Remove-Item $stateFile
            Stop-Run 'RolledBack' 1
        }
        Stop-Run 'Failed' 1
    }
    Set-NodeStage -Node $node -Stage 'WaitingForServices'
    Set-NodeStage -Node $node -Stage 'ServicesStarted'
    Set-NodeStage -Node $node -Stage 'IsoMounted' -Detail $node.Iso
    Set-NodeStage -Node $node -Stage 'IsoValid' -Detail "vCenter Server $($node.Target)"
    foreach ($p in 0, 50, 100) { Set-NodeStage -Node $node -Stage 'Installing' -Percent $p }
    foreach ($s in 'Installed', 'Rebooting', 'Rebooted', 'Checking') { Set-NodeStage -Node $node -Stage $s }
    Set-NodeStage -Node $node -Stage 'Upgraded' -Detail $node.Target
    Set-NodeStage -Node $node -Stage 'IsoUnmounted'
    $done += $node.Name
}
Remove-Item $stateFile -ErrorAction SilentlyContinue
Stop-Run 'Upgraded' 0

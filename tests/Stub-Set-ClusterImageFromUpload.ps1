<#
.SYNOPSIS
    Stand-in for the operations team's Set-ClusterImageFromUpload.ps1, which sets an ESXi image from the depot as the
    desired vLCM image of the clusters picked on one or more vCenters.

.DESCRIPTION
    For the tests and the self-test; it changes nothing anywhere. The vCenters, their clusters (a cluster with no
    image is not vLCM-image-managed) and the image profiles in the depot are read from stubs/inventory.json. It asks
    its questions with Read-Host as the real script does (how many vCenters, which ones, which clusters, which image,
    a yes/no per cluster), asks each vCenter's sign-in with Get-Credential and reports its progress as
    Write-Information JSON {Level, Target, Message}. -WhatIf plans only. Exit code 0, or 1 when a vCenter failed.
#>
[CmdletBinding(SupportsShouldProcess = $true)]
param()

$inventory = Get-Content -Raw ([IO.Path]::Combine($PSScriptRoot, '..', 'stubs', 'inventory.json')) | ConvertFrom-Json

function Write-Step([string]$Level, [string]$Target, [string]$Message) {
    $json = [ordered]@{ Level = $Level; Target = $Target; Message = $Message } | ConvertTo-Json -Compress
    Write-Information $json -InformationAction Continue
}

Write-Host '--- vCenters ---' -ForegroundColor Cyan
Write-Host '  1) One vCenter'
Write-Host '  2) Several vCenters'
Write-Host '  3) Exit'
$how = Read-Host 'Choose 1, 2 or 3'
$names = @()
if ($how -eq '1') { $names = @(Read-Host 'vCenter FQDN') }
elseif ($how -eq '2') {
    Write-Host 'Enter each vCenter, blank line when done:'
    while (($name = Read-Host "[$($names.Count + 1)] vCenter").Trim()) { $names += $name.Trim() }
}
if ($names.Count -eq 0) { Write-Host 'No vCenter given; nothing was done.'; exit 0 }

$failed = 0
foreach ($name in $names) {
    $vc = $inventory.vcenters | Where-Object { $_.name -eq $name }
    if (-not $vc) { Write-Step 'Error' $name 'Could not connect: no such vCenter.'; $failed++; continue }
    $cred = Get-Credential -Message "vCenter account for $name"
    if (-not $cred) { Write-Step 'Error' $name 'No sign-in was given; skipped.'; $failed++; continue }
    Write-Step 'Info' $name "Connected (vCenter $($vc.version), as $($cred.UserName))"

    $clusters = @($vc.datacenters | ForEach-Object { $_.clusters })
    Write-Host $name -ForegroundColor Cyan
    for ($i = 0; $i -lt $clusters.Count; $i++) {
        $c = $clusters[$i]
        $current = $c.image
        if (-not $current) { $current = '(not image-managed)' }
        Write-Host "  $($i + 1)) $($c.name) hosts=$(@($c.hosts).Count) current=$current"
    }
    $picked = @()
    foreach ($n in (Read-Host 'Select (e.g. 1,3 or blank to skip)').Split(',')) {
        $k = 0
        if ([int]::TryParse($n.Trim(), [ref]$k) -and $k -ge 1 -and $k -le $clusters.Count) { $picked += $clusters[$k - 1] }
    }
    if ($picked.Count -eq 0) { Write-Host "Skipped $name."; continue }

    Write-Step 'Info' $name "Depot has $(@($inventory.images).Count) image(s)."
    for ($i = 0; $i -lt @($inventory.images).Count; $i++) { Write-Host "  $($i + 1)) $(@($inventory.images)[$i])" }
    $k = 0
    $answer = Read-Host "Choose an image 1-$(@($inventory.images).Count)"
    if (-not [int]::TryParse($answer, [ref]$k) -or $k -lt 1 -or $k -gt @($inventory.images).Count) { Write-Step 'Error' $name "No such image: $answer"; $failed++; continue }
    $image = @($inventory.images)[$k - 1]

    foreach ($c in $picked) {
        if (-not $c.image) { Write-Step 'Warn' $c.name 'Not vLCM-image-managed; skipped.'; continue }
        if ((Read-Host "Set $image as the desired image of $($c.name)? (y/N)") -ne 'y') { Write-Step 'Info' $c.name 'Operator declined; unchanged.'; continue }
        if (-not $PSCmdlet.ShouldProcess($c.name, "Set desired image $image")) { continue }
        if ($c.image -ne $image) { Write-Step 'Info' $c.name "Removing pre-existing draft for $($c.name)." }
        Write-Step 'Info' $c.name "Draft created with $image."
        Write-Step 'Info' $c.name 'Draft validated.'
        Write-Step 'Info' $c.name "Staged: $image is the desired image of $($c.name)."
    }
}
if ($failed -gt 0) { exit 1 }
exit 0

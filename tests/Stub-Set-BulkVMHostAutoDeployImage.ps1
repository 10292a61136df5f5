<#
.SYNOPSIS
    Stand-in for the operations team's Set-BulkVMHostAutoDeployImage.ps1, which sets the Autodeploy image association
    of every host in a cluster, or in the whole vCenter.

.DESCRIPTION
    For the tests and the self-test; it changes nothing anywhere. The vCenter, its clusters, hosts and their images
    and the image profiles are read from stubs/inventory.json. It takes the parameters the window starts the real
    script with, asks the vCenter sign-in with Get-Credential and prints the lines the window reads: NO CHANGE or
    WOULD CHANGE for each host, FAILED for a host that is not responding, then with -Apply CHANGING and VERIFIED for
    each host that changes. Exit code 0 when nothing failed, else 1.
#>
param(
    [string]$VCenter,
    [string]$ImageProfileName,
    [switch]$AllHosts,
    [string]$Location,
    [switch]$IgnoreInvalidCertificate,
    [switch]$Apply
)

$inventory = Get-Content -Raw ([IO.Path]::Combine($PSScriptRoot, '..', 'stubs', 'inventory.json')) | ConvertFrom-Json
$vc = $inventory.vcenters | Where-Object { $_.name -eq $VCenter }
if (-not $vc) { Write-Host "FAILED: vCenter '$VCenter' could not be reached." -ForegroundColor Red; exit 1 }
if ($IgnoreInvalidCertificate) { Write-Host 'Certificate checks are off for this session.' -ForegroundColor Yellow }
$cred = Get-Credential -Message "vCenter account for $VCenter"
if (-not $cred) { Write-Host 'FAILED: no vCenter sign-in was given. Nothing was changed.' -ForegroundColor Red; exit 1 }
Write-Host "Connected to vCenter $VCenter as $($cred.UserName)" -ForegroundColor Green
if ($inventory.images -notcontains $ImageProfileName) { Write-Host "FAILED: image profile '$ImageProfileName' is not in the depot." -ForegroundColor Red; exit 1 }

$clusters = @($vc.datacenters | ForEach-Object { $_.clusters } | Where-Object { $AllHosts -or $_.name -eq $Location })
if (-not $clusters) { Write-Host "FAILED: give -AllHosts, or -Location with a cluster of $VCenter ('$Location' is not one)." -ForegroundColor Red; exit 1 }

$failed = 0
$todo = @()
foreach ($cluster in $clusters) {
    foreach ($h in $cluster.hosts) {
        if ($h.state -eq 'NotResponding' -or $h.state -eq 'Disconnected') { Write-Host "FAILED  $($h.name)  the host is $($h.state)" -ForegroundColor Red; $failed++ }
        elseif ($h.image -eq $ImageProfileName) { Write-Host "NO CHANGE  $($h.name)  $($h.image) [$($cluster.name)]" }
        else {
            Write-Host "WOULD CHANGE  $($h.name)  $($h.image) -> $ImageProfileName [$($cluster.name)]"
            $todo += [pscustomobject]@{ Name = $h.name; Image = $h.image; Cluster = $cluster.name }
        }
    }
}

if (-not $Apply) {
    Write-Host "Preview only: $($todo.Count) host(s) would change. Nothing was changed; run with -Apply to change them."
}
else {
    foreach ($h in $todo) {
        Write-Host "CHANGING  $($h.Name)  $($h.Image) -> $ImageProfileName [$($h.Cluster)]"
        Write-Host "VERIFIED  $($h.Name)  image association is $ImageProfileName" -ForegroundColor Green
    }
}
if ($failed) { exit 1 }
exit 0

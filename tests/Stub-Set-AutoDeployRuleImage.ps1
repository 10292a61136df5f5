<#
.SYNOPSIS
    Stand-in for the operations team's Set-AutoDeployRuleImage.ps1, which points Autodeploy rules at an image profile.

.DESCRIPTION
    For the tests and the self-test; it changes nothing anywhere. The vCenter, its deploy rules and the image profiles
    are read from stubs/inventory.json. It takes the parameters the window starts the real script with, asks the
    vCenter sign-in with Get-Credential and prints the lines the window reads: NO CHANGE and WOULD CHANGE for each
    rule, then with -Apply CHANGING: and VERIFIED: for each rule that changes. A rule that is not there is FAILED; a
    rule whose cluster is not there stops the processing. Exit code 0 when nothing failed, else 1.
#>
param(
    [string]$VCenter,
    [string]$ImageProfileName,
    [string[]]$DeployRules,
    [switch]$Apply
)

$inventory = Get-Content -Raw ([IO.Path]::Combine($PSScriptRoot, '..', 'stubs', 'inventory.json')) | ConvertFrom-Json
$vc = $inventory.vcenters | Where-Object { $_.name -eq $VCenter }
if (-not $vc) { Write-Host "FAILED: vCenter '$VCenter' could not be reached." -ForegroundColor Red; exit 1 }
$cred = Get-Credential -Message "vCenter account for $VCenter"
if (-not $cred) { Write-Host 'FAILED: no vCenter sign-in was given. Nothing was changed.' -ForegroundColor Red; exit 1 }
Write-Host "Connected to vCenter $VCenter as $($cred.UserName)" -ForegroundColor Green
if ($inventory.images -notcontains $ImageProfileName) { Write-Host "FAILED: image profile '$ImageProfileName' is not in the depot." -ForegroundColor Red; exit 1 }

$clusters = @($vc.datacenters | ForEach-Object { $_.clusters } | ForEach-Object { $_.name })
$failed = 0
$todo = @()
foreach ($name in $DeployRules) {
    $rule = $inventory.rules | Where-Object { $_.name -eq $name }
    if (-not $rule) { Write-Host "FAILED  $name  no deploy rule of that name" -ForegroundColor Red; $failed++ }
    elseif ($rule.image -eq $ImageProfileName) { Write-Host "NO CHANGE  $name  $($rule.image) [cluster $($rule.cluster)]" }
    else { Write-Host "WOULD CHANGE  $name  $($rule.image) -> $ImageProfileName [cluster $($rule.cluster)]"; $todo += $rule }
}

if (-not $Apply) {
    Write-Host "Preview only: $($todo.Count) rule(s) would change. Nothing was changed; run with -Apply to change them."
    if ($failed) { exit 1 }
    exit 0
}

$left = $todo.Count
foreach ($rule in $todo) {
    if ($clusters -notcontains $rule.cluster) {
        Write-Host "FAILED: rule '$($rule.name)' names cluster '$($rule.cluster)', which vCenter does not have." -ForegroundColor Red
        Write-Host "Processing stopped. $($left - 1) rule(s) not attempted." -ForegroundColor Yellow
        exit 1
    }
    Write-Host "CHANGING: '$($rule.name)' from '$($rule.image)' to '$ImageProfileName'."
    $order = [array]::IndexOf(@($inventory.rules | ForEach-Object { $_.name }), $rule.name) + 1
    Write-Host "VERIFIED: '$($rule.name)' is active at order $order with '$ImageProfileName'." -ForegroundColor Green
    $left--
}
if ($failed) { exit 1 }
exit 0

<#
.SYNOPSIS
    Installs an update package of the tool, started by the window's Install update. Runs under Windows PowerShell 5.1
    (and PowerShell 7).
.DESCRIPTION
    1. Waits for the window (-WaitPid) to exit, noting its exe to reopen.
    2. Checks the package as the window does, then file by file: the package root is the shortest folder holding both
       DORDATRA.PACKAGE and VERSION; its MANIFEST.json is {"schema":"dordatra-package/1","version":"<VERSION>",
       "files":[{"path":"<relative, />","sha256":"<hex>","size":<bytes>}]}, and every listed file must be there with
       that hash and size. Nothing is changed if a check fails.
    3. Backs up every file it replaces under output\updates\<version>-<stamp>\, then copies the listed files, VERSION
       and MANIFEST.json into -InstallRoot. toolkit.json, output\ and logs\ are left alone. A file in scripts\ that was
       changed on this site (its hash is neither the installed MANIFEST.json's nor the package's) is kept as it is.
    4. On a failure part way, puts the backup back. Reopens the tool either way.
    The log is output\updates\update-<stamp>.log.
#>
param(
    [Parameter(Mandatory = $true)][string]$Package,
    [Parameter(Mandatory = $true)][string]$InstallRoot,
    [int]$WaitPid = 0
)

$ErrorActionPreference = 'Stop'
$PackageMarker = 'DORDATRA.PACKAGE'
$ManifestSchema = 'dordatra-package/1'

$stamp = Get-Date -Format 'yyyyMMdd-HHmmss'
$updates = Join-Path (Join-Path $InstallRoot 'output') 'updates'
New-Item -ItemType Directory -Path $updates -Force | Out-Null
$log = Join-Path $updates "update-$stamp.log"
function Write-Log($text) { Add-Content -LiteralPath $log -Value "$(Get-Date -Format 'HH:mm:ss') $text" }
function Get-Hash($path) { (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash }

$exe = Join-Path $InstallRoot 'Dordatra.exe'
if ($WaitPid) {
    $window = Get-Process -Id $WaitPid -ErrorAction SilentlyContinue
    if ($window) {
        if ($window.Path) { $exe = $window.Path }
        Write-Log "Waiting for the tool (process $WaitPid) to close."
        $window.WaitForExit()
    }
}

$work = Join-Path ([IO.Path]::GetTempPath()) "dordatra-update-$stamp"
$done = New-Object System.Collections.ArrayList
$code = 0
try {
    # --- Check --------------------------------------------------------------------------------------------------------
    Write-Log "Package: $Package"
    Expand-Archive -LiteralPath $Package -DestinationPath $work -Force
    $marker = Get-ChildItem -LiteralPath $work -Recurse -File | Where-Object { $_.Name -eq $PackageMarker -and (Test-Path -LiteralPath (Join-Path $_.DirectoryName 'VERSION')) } |
        Sort-Object { $_.DirectoryName.Length } | Select-Object -First 1
    if (-not $marker) { throw "This ZIP is not a package of the tool (no folder with $PackageMarker and VERSION)." }
    $root = $marker.DirectoryName
    $manifestFile = Join-Path $root 'MANIFEST.json'
    if (-not (Test-Path -LiteralPath $manifestFile)) { throw 'The package has no MANIFEST.json, so it cannot be verified.' }
    $version = (Get-Content -Raw -LiteralPath (Join-Path $root 'VERSION')).Trim()
    $manifest = Get-Content -Raw -LiteralPath $manifestFile | ConvertFrom-Json
    if ($manifest.schema -ne $ManifestSchema) { throw 'MANIFEST.json has an unsupported schema.' }
    if ("$($manifest.version)" -cne $version) { throw "MANIFEST.json version does not match VERSION ($version)." }
    $files = @($manifest.files | Where-Object { $_ })
    foreach ($f in $files) {
        $source = Join-Path $root $f.path
        if (-not (Test-Path -LiteralPath $source -PathType Leaf)) { throw "The package lacks $($f.path)." }
        if ((Get-Hash $source) -ne $f.sha256 -or ($null -ne $f.size -and (Get-Item -LiteralPath $source).Length -ne $f.size)) {
            throw "$($f.path) in the package is not the file MANIFEST.json lists."
        }
    }
    Write-Log "Version $version checked: $($files.Count) files."

    # --- Apply --------------------------------------------------------------------------------------------------------
    $shipped = @{}
    $installedManifest = Join-Path $InstallRoot 'MANIFEST.json'
    if (Test-Path -LiteralPath $installedManifest) {
        foreach ($f in @((Get-Content -Raw -LiteralPath $installedManifest | ConvertFrom-Json).files | Where-Object { $_ })) { $shipped[$f.path] = $f.sha256 }
    }
    $backup = Join-Path $updates "$version-$stamp"
    $copies = @($files | ForEach-Object { @{ path = $_.path -replace '\\', '/'; sha256 = $_.sha256 } }) +
        @(@{ path = 'VERSION'; sha256 = '' }, @{ path = 'MANIFEST.json'; sha256 = '' })
    foreach ($f in $copies) {
        $top = $f.path.Split('/')[0]
        if ($f.path -eq 'toolkit.json' -or $top -eq 'output' -or $top -eq 'logs') { Write-Log "Left alone: $($f.path)"; continue }
        $target = Join-Path $InstallRoot $f.path
        $exists = Test-Path -LiteralPath $target -PathType Leaf
        if ($exists -and $top -eq 'scripts') {
            $now = Get-Hash $target
            if ($now -ne $f.sha256 -and $now -ne $shipped[$f.path]) { Write-Log "Kept, changed on this site: $($f.path)"; continue }
        }
        $saved = $null
        if ($exists) {
            $saved = Join-Path $backup $f.path
            New-Item -ItemType Directory -Path (Split-Path $saved) -Force | Out-Null
            Copy-Item -LiteralPath $target -Destination $saved -Force
        }
        New-Item -ItemType Directory -Path (Split-Path $target) -Force | Out-Null
        [void]$done.Add(@{ target = $target; saved = $saved })
        Copy-Item -LiteralPath (Join-Path $root $f.path) -Destination $target -Force
        Write-Log "Updated: $($f.path)"
    }
    Write-Log "Version $version is installed. What it replaced is in $backup."
}
catch {
    $code = 1
    Write-Log "FAILED: $($_.Exception.Message)"
    # Put back what was already replaced, newest first.
    for ($i = $done.Count - 1; $i -ge 0; $i--) {
        $d = $done[$i]
        try {
            if ($d.saved) { Copy-Item -LiteralPath $d.saved -Destination $d.target -Force } else { Remove-Item -LiteralPath $d.target -Force -ErrorAction SilentlyContinue }
        }
        catch { Write-Log "Could not put back $($d.target): $($_.Exception.Message)" }
    }
    if ($done.Count -gt 0) { Write-Log 'The files it had replaced were put back.' }
}
finally {
    Remove-Item -LiteralPath $work -Recurse -Force -ErrorAction SilentlyContinue
}

if (Test-Path -LiteralPath $exe) {
    Write-Log "Reopening $exe."
    Start-Process -FilePath $exe -WorkingDirectory (Split-Path $exe)
}
exit $code

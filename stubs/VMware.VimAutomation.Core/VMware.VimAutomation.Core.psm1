# Stand-in for VMware PowerCLI's VMware.VimAutomation.Core module and the vCenters behind it, for tests only.
# tools\Get-Lookup.ps1 loads it by name through -ModulePath (this stubs folder put in front of PSModulePath).
# It answers from ..\inventory.json, the stand-in inventory the script stand-ins in tests\ share, and has only the
# cmdlets and properties Get-Lookup.ps1 reads. A server is found by its full name or its short name; the certificate
# names the full name, so connecting by the short name is a certificate problem unless certificates are ignored.
# A vCenter with a "login" takes only that user and password.

$script:Inventory = Get-Content -Raw -LiteralPath (Join-Path (Split-Path $PSScriptRoot) 'inventory.json') | ConvertFrom-Json
$script:IgnoreCertificate = $false

function Set-PowerCLIConfiguration {
    param([string]$InvalidCertificateAction, [string]$Scope, [bool]$ParticipateInCEIP, [switch]$Confirm)
    if ($InvalidCertificateAction) { $script:IgnoreCertificate = $InvalidCertificateAction -eq 'Ignore' }
}

function Connect-VIServer {
    param([string]$Server, [pscredential]$Credential, [switch]$AllLinked)
    $vc = $script:Inventory.vcenters | Where-Object { $_.name -eq $Server -or $_.name.Split('.')[0] -eq $Server } | Select-Object -First 1
    if (-not $vc) { throw "Could not resolve the requested VC server '$Server'." }
    if ($vc.name -ne $Server -and -not $script:IgnoreCertificate) {
        throw "Invalid server certificate: the certificate of '$Server' is issued to '$($vc.name)'. Use Set-PowerCLIConfiguration to set the value for the InvalidCertificateAction option."
    }
    if ($vc.login -and (-not $Credential -or $Credential.UserName -ne $vc.login.user -or $Credential.GetNetworkCredential().Password -ne $vc.login.password)) {
        throw "Cannot complete login due to an incorrect user name or password."
    }
    [pscustomobject]@{ Name = $Server; Inventory = $vc }
}

function Disconnect-VIServer { param($Server, [switch]$Force, [switch]$Confirm) }

function Get-Datacenter {
    param($Server)
    foreach ($dc in $Server.Inventory.datacenters) { [pscustomobject]@{ Name = $dc.name; Inventory = $dc } }
}

function Get-Cluster {
    param($Location, $Server)
    foreach ($cl in $Location.Inventory.clusters) { [pscustomobject]@{ Name = $cl.name; Inventory = $cl } }
}

function Get-VMHost {
    param($Location)
    foreach ($h in $Location.Inventory.hosts) {
        [pscustomobject]@{
            Name = $h.name; ConnectionState = $h.state; Version = $h.version; Build = $h.build
            CpuTotalMhz = $h.cpuTotal; CpuUsageMhz = $h.cpuUsed; MemoryTotalGB = $h.memTotal; MemoryUsageGB = $h.memUsed
            Inventory = $h
        }
    }
}

function Get-EsxCli {
    param($VMHost, [switch]$V2)
    $get = [pscustomobject]@{ Image = $VMHost.Inventory.image }
    $get | Add-Member ScriptMethod Invoke { [pscustomobject]@{ Name = $this.Image } }
    [pscustomobject]@{ software = [pscustomobject]@{ profile = [pscustomobject]@{ get = $get } } }
}

function Get-VM {
    param($Server)
    $vc = $Server.Inventory
    [pscustomobject]@{ Name = $vc.vm; VMHost = [pscustomobject]@{ Name = $vc.host }; Guest = [pscustomobject]@{ HostName = $vc.name } }
}

function Get-Datastore {
    param($Server)
    foreach ($ds in $Server.Inventory.datastores) {
        $files = @($ds.files)
        $browser = [pscustomobject]@{ Files = $files; Name = $ds.name }
        # What SearchDatastoreSubFolders gives: one result per folder, each with its files.
        $browser | Add-Member ScriptMethod SearchDatastoreSubFolders {
            param($Path, $Spec)
            $this.Files | Group-Object { ($_ -replace '/[^/]*$', '') } | ForEach-Object {
                [pscustomobject]@{
                    FolderPath = "[$($this.Name)] $($_.Name)"
                    File = @($_.Group | ForEach-Object { [pscustomobject]@{ Path = $_.Split('/')[-1] } })
                }
            }
        }
        [pscustomobject]@{ Name = $ds.name; Datacenter = $ds.datacenter; ExtensionData = [pscustomobject]@{ Browser = $browser } }
    }
}

function Get-View {
    param($Id)
    $Id
}

Export-ModuleMember -Function *

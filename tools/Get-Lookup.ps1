<#
.SYNOPSIS
    Reads one list from vCenter for the window, through PowerCLI, and prints it as one line:
    @@LOOKUP {"ok":true,"rows":[...],"notes":[...]} or @@LOOKUP {"ok":false,"error":"...","cert":true|false}.
.DESCRIPTION
    Nothing is changed in vCenter. Runs under Windows PowerShell 5.1 and PowerShell 7.
    -Kind        tree      one row per host of every linked vCenter: server, dc, cluster, name, detail (with its build),
                           state, image, rule (the image of the cluster's Autodeploy rule) and cpu/memory figures;
                           a cluster with no hosts gives one row with an empty name.
                 vcvm      per vCenter in -Server: the VM that is that vCenter appliance; detail is its ESXi host.
                 rules     the Autodeploy rules; detail names the image and whether the rule is active.
                 clusters  the clusters; detail names the datacenter and vCenter.
                 images    the image profiles used by at least one Autodeploy rule.
                 isos      the .iso files on the datastores, as "[datastore] folder/file.iso".
    -Server      one vCenter, or several comma-joined.
    -User        the user for the sign-in blob read as one line on standard input (the password as
                 ConvertFrom-SecureString writes it); an empty line means no password.
    -CredentialFile  an Export-Clixml of a [pscredential]; it wins over -User and the blob.
    -ModulePath  folders, ';'-joined, put in front of PSModulePath before PowerCLI is loaded (the stand-in in stubs\).
    -IgnoreCertificate  trust the vCenter's certificate for this read.
#>
param(
    [Parameter(Mandatory = $true)][ValidateSet('tree', 'vcvm', 'rules', 'clusters', 'images', 'isos')][string]$Kind,
    [Parameter(Mandatory = $true)][string]$Server,
    [string]$User = '',
    [switch]$IgnoreCertificate,
    [string]$OnlyCluster = '',
    [string]$OnlyDatacenter = '',
    [string]$ModulePath = '',
    [string]$CredentialFile = ''
)

$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)
# Windows PowerShell 5.1 would otherwise write an array as {"value":[...],"Count":n}.
Remove-TypeData System.Array -ErrorAction SilentlyContinue

function Send($result) {
    [Console]::Out.WriteLine('@@LOOKUP ' + (ConvertTo-Json -InputObject $result -Compress -Depth 6))
}

$blob = [Console]::In.ReadLine()
try {
    $credential = $null
    if ($CredentialFile) { $credential = Import-Clixml -LiteralPath $CredentialFile }
    elseif ($blob) { $credential = New-Object System.Management.Automation.PSCredential($User, (ConvertTo-SecureString $blob)) }

    if ($ModulePath) {
        $env:PSModulePath = (@($ModulePath -split ';' | Where-Object { $_ }) + $env:PSModulePath) -join [IO.Path]::PathSeparator
    }
    Import-Module VMware.VimAutomation.Core -ErrorAction Stop
    if ($Kind -in 'tree', 'rules', 'images') { Import-Module VMware.DeployAutomation -ErrorAction Stop }
    $action = if ($IgnoreCertificate) { 'Ignore' } else { 'Fail' }
    Set-PowerCLIConfiguration -InvalidCertificateAction $action -Scope Session -ParticipateInCEIP $false -Confirm:$false | Out-Null
}
catch {
    Send @{ ok = $false; error = "PowerCLI could not be loaded: $($_.Exception.Message)"; cert = $false }
    exit 1
}

$rows = New-Object System.Collections.ArrayList
$notes = New-Object System.Collections.ArrayList
$connections = @()
try {
    foreach ($name in @($Server -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ })) {
        try {
            $connect = @{ Server = $name; AllLinked = ($Kind -eq 'tree'); ErrorAction = 'Stop' }
            if ($credential) { $connect.Credential = $credential }
            $found = @(Connect-VIServer @connect)
            $connections += $found
        }
        catch {
            $text = "$($_.Exception.Message) $($_.Exception.GetType().FullName)"
            $cert = $text -match 'certificate|SSL|TLS|trust relationship'
            if ($Kind -eq 'vcvm' -and @($Server -split ',').Count -gt 1 -and -not $cert) {
                # One vCenter that cannot be read does not hide what the others say; a certificate problem is offered a trusted retry.
                [void]$notes.Add("$name could not be read: $($_.Exception.Message)")
                continue
            }
            Send @{ ok = $false; error = "$name could not be read: $($_.Exception.Message)"; cert = $cert }
            exit 1
        }
        if ($Kind -eq 'vcvm') {
            # The appliance is the VM whose guest host name, or whose name, is the vCenter's name or its short name.
            $short = $name.Split('.')[0]
            foreach ($vm in @(Get-VM -Server $found[0])) {
                if ($vm.Guest.HostName -eq $name -or $vm.Name -eq $name -or $vm.Name -eq $short -or "$($vm.Guest.HostName)".Split('.')[0] -eq $short) {
                    [void]$rows.Add(@{ server = $name; name = $vm.Name; detail = $vm.VMHost.Name })
                }
            }
        }
    }

    foreach ($vc in $connections) {
        if ($Kind -eq 'vcvm') { break }
        $ruleImages = @{}
        $active = @{}
        if ($Kind -in 'tree', 'rules', 'images') {
            $deployRules = @(Get-DeployRule -Server $vc)
            foreach ($r in @((Get-DeployRuleSet -Active -Server $vc).RuleList)) { $active[$r.Name] = $true }
        }
        switch ($Kind) {
            'rules' {
                foreach ($r in $deployRules) {
                    $image = @($r.ItemList | Where-Object { $_.PSObject.TypeNames -match 'ImageProfile' } | ForEach-Object { $_.Name }) -join ', '
                    $where = @($r.ItemList | Where-Object { $_.PSObject.TypeNames -match 'Cluster|Folder' } | ForEach-Object { $_.Name }) -join ', '
                    $state = if ($active[$r.Name]) { 'active' } else { 'not active' }
                    [void]$rows.Add(@{ name = $r.Name; server = $vc.Name; detail = "image $image; $where; $state" })
                }
            }
            'images' {
                $used = [ordered]@{}
                foreach ($r in $deployRules) {
                    foreach ($i in @($r.ItemList | Where-Object { $_.PSObject.TypeNames -match 'ImageProfile' })) {
                        if (-not $used.Contains($i.Name)) { $used[$i.Name] = New-Object System.Collections.ArrayList }
                        [void]$used[$i.Name].Add($r.Name)
                    }
                }
                foreach ($i in $used.Keys) { [void]$rows.Add(@{ name = $i; server = $vc.Name; detail = 'used by ' + ($used[$i] -join ', ') }) }
            }
            'isos' {
                foreach ($ds in @(Get-Datastore -Server $vc)) {
                    $browser = Get-View $ds.ExtensionData.Browser
                    foreach ($folder in @($browser.SearchDatastoreSubFolders("[$($ds.Name)]", $null))) {
                        foreach ($file in @($folder.File | Where-Object { $_.Path -like '*.iso' })) {
                            $folderPath = "$($folder.FolderPath)".TrimEnd('/')
                            $path = if ($folderPath.EndsWith(']')) { "$folderPath $($file.Path)" } else { "$folderPath/$($file.Path)" }
                            [void]$rows.Add(@{ name = $path; server = $vc.Name; dc = "$($ds.Datacenter)"; detail = "$($vc.Name), $($ds.Datacenter)" })
                        }
                    }
                }
            }
            default {
                # tree and clusters walk the datacenters and their clusters.
                foreach ($dc in @(Get-Datacenter -Server $vc)) {
                    if ($OnlyDatacenter -and $dc.Name -ne $OnlyDatacenter) { continue }
                    foreach ($cl in @(Get-Cluster -Location $dc -Server $vc)) {
                        if ($OnlyCluster -and $cl.Name -ne $OnlyCluster) { continue }
                        if ($Kind -eq 'clusters') {
                            [void]$rows.Add(@{ name = $cl.Name; server = $vc.Name; dc = $dc.Name; cluster = $cl.Name; detail = "$($dc.Name), $($vc.Name)" })
                            continue
                        }
                        # The cluster's Autodeploy rule: an active one first.
                        $mine = @($deployRules | Where-Object { @($_.ItemList | Where-Object { $_.PSObject.TypeNames -match 'Cluster' -and $_.Name -eq $cl.Name }).Count -gt 0 } |
                                Sort-Object { -not $active[$_.Name] })
                        $rule = ''
                        if ($mine.Count -gt 0) { $rule = @($mine[0].ItemList | Where-Object { $_.PSObject.TypeNames -match 'ImageProfile' } | ForEach-Object { $_.Name }) -join '' }
                        $hosts = @(Get-VMHost -Location $cl)
                        if ($hosts.Count -eq 0) {
                            [void]$rows.Add(@{ name = ''; server = $vc.Name; dc = $dc.Name; cluster = $cl.Name; rule = $rule })
                        }
                        foreach ($h in $hosts) {
                            $image = ''
                            if ("$($h.ConnectionState)" -in 'Connected', 'Maintenance') {
                                try { $image = (Get-EsxCli -VMHost $h -V2).software.profile.get.Invoke().Name }
                                catch { [void]$notes.Add("The image of $($h.Name) could not be read: $($_.Exception.Message)") }
                            }
                            [void]$rows.Add(@{
                                    name = $h.Name; server = $vc.Name; dc = $dc.Name; cluster = $cl.Name
                                    detail = "ESXi $($h.Version) Build $($h.Build)"; state = "$($h.ConnectionState)"; image = "$image"; rule = $rule
                                    cpuTotal = [double]$h.CpuTotalMhz; cpuUsed = [double]$h.CpuUsageMhz
                                    memTotal = [double]$h.MemoryTotalGB; memUsed = [double]$h.MemoryUsageGB
                                })
                        }
                    }
                }
            }
        }
    }
    Send @{ ok = $true; rows = @($rows); notes = @($notes) }
}
catch {
    Send @{ ok = $false; error = $_.Exception.Message; cert = ("$($_.Exception.Message)" -match 'certificate') }
    exit 1
}
finally {
    if ($connections.Count -gt 0) { try { Disconnect-VIServer -Server * -Force -Confirm:$false } catch { } }
}

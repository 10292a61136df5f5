# Stand-in for VMware PowerCLI's VMware.DeployAutomation module (Autodeploy), for tests only.
# tools\Get-Lookup.ps1 loads it by name through -ModulePath. Its rules are the "rules" of ..\inventory.json, each
# naming one image profile and one cluster; a rule with "active": false is not in the active rule set.

$script:Inventory = Get-Content -Raw -LiteralPath (Join-Path (Split-Path $PSScriptRoot) 'inventory.json') | ConvertFrom-Json

function Get-DeployRule {
    param($Server)
    foreach ($r in $script:Inventory.rules) {
        [pscustomobject]@{
            Name = $r.name
            ItemList = @(
                [pscustomobject]@{ PSTypeName = 'VMware.ImageBuilder.Types.ImageProfile'; Name = $r.image }
                [pscustomobject]@{ PSTypeName = 'VMware.VimAutomation.ViCore.Impl.V1.Inventory.ClusterImpl'; Name = $r.cluster })
            Active = $r.active -ne $false
        }
    }
}

function Get-DeployRuleSet {
    param([switch]$Active, $Server)
    [pscustomobject]@{ RuleList = @(Get-DeployRule -Server $Server | Where-Object { $_.Active -or -not $Active }) }
}

Export-ModuleMember -Function *

# Azure stand-in: AzureRM.Resources, resource groups and resource tags in the signed-in
# subscription. See ../AzureRM.Stub.ps1.
. (Join-Path $PSScriptRoot '../AzureRM.Stub.ps1')

function ConvertTo-StubGroup($Group) {
    [pscustomobject]@{ ResourceGroupName = $Group.name; Location = $Group.location; Tags = ConvertTo-StubHashtable $Group.tags }
}

function Get-AzureRmResourceGroup {
    [CmdletBinding()]
    param([string]$Name)
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState {
        param($s)
        if ($Name) { $group = Find-StubGroup $s $sub $Name; if ($group) { ConvertTo-StubGroup $group } }
        else { $s.resourceGroups | Where-Object { $_.subscription -eq $sub } | ForEach-Object { ConvertTo-StubGroup $_ } }
    }
}

function New-AzureRmResourceGroup {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$Location)
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState -Save {
        param($s)
        if (Find-StubItem $s.resourceGroups $sub $null $Name) { Write-Error "Resource group '$Name' already exists."; return }
        $group = @{ subscription = $sub; name = $Name; location = $Location; tags = @{} }
        $s.resourceGroups += $group
        ConvertTo-StubGroup $group
    }
}

# Removes the group together with everything in it.
function Remove-AzureRmResourceGroup {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [switch]$Force)
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState -Save {
        param($s)
        if (-not (Find-StubGroup $s $sub $Name)) { return }
        $s.resourceGroups = @($s.resourceGroups | Where-Object { -not ($_.subscription -eq $sub -and $_.name -eq $Name) })
        foreach ($kind in 'virtualMachines', 'networkInterfaces', 'publicIps', 'storageAccounts', 'virtualNetworks') {
            $s[$kind] = @($s[$kind] | Where-Object { -not ($_.subscription -eq $sub -and $_.resourceGroup -eq $Name) })
        }
        $true
    }
}

# Replaces the tags of one resource of the three types the handler tags.
function Set-AzureRmResource {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ResourceGroupName, [Parameter(Mandatory)][string]$Name,
        [Parameter(Mandatory)][string]$ResourceType, [hashtable]$Tag, [switch]$Force)
    $sub = Get-StubSubscription; if (-not $sub) { return }
    $kind = @{ 'Microsoft.Compute/virtualMachines' = 'virtualMachines'; 'Microsoft.Network/publicIPAddresses' = 'publicIps';
        'Microsoft.Storage/storageAccounts' = 'storageAccounts' }[$ResourceType]
    if (-not $kind) { Write-Error "Resource type '$ResourceType' is not supported."; return }
    Invoke-StubState -Save {
        param($s)
        $resource = Find-StubItem $s[$kind] $sub $ResourceGroupName $Name
        if (-not $resource) { Write-Error "Resource '$ResourceType/$Name' in group '$ResourceGroupName' was not found."; return }
        $resource.tags = ConvertTo-StubHashtable $Tag
        [pscustomobject]@{ Name = $Name; ResourceType = $ResourceType; Tags = $resource.tags }
    }
}

Export-ModuleMember -Function *-AzureRm*

# Azure stand-in: AzureRM.Network, virtual networks and their subnets, public IP addresses and
# network interfaces in the signed-in subscription. See ../AzureRM.Stub.ps1.
. (Join-Path $PSScriptRoot '../AzureRM.Stub.ps1')

function ConvertTo-StubVnet($Vnet) {
    [pscustomobject]@{
        Name = $Vnet.name; ResourceGroupName = $Vnet.resourceGroup; Location = $Vnet.location
        Subnets = @($Vnet.subnets | ForEach-Object {
            [pscustomobject]@{ Name = $_; Id = (Get-StubId $Vnet.subscription $Vnet.resourceGroup 'Microsoft.Network/virtualNetworks' $Vnet.name) + "/subnets/$_" } })
    }
}

function ConvertTo-StubPublicIp($Ip) {
    [pscustomobject]@{ Name = $Ip.name; Id = $Ip.id; ResourceGroupName = $Ip.resourceGroup; Location = $Ip.location
        PublicIpAllocationMethod = $Ip.allocationMethod; IpAddress = $Ip.ipAddress; Tag = ConvertTo-StubHashtable $Ip.tags }
}

function Get-AzureRmVirtualNetwork {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ResourceGroupName, [string]$Name)
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState {
        param($s)
        if (-not (Find-StubGroup $s $sub $ResourceGroupName)) { return }
        $vnets = @($s.virtualNetworks | Where-Object { $_.subscription -eq $sub -and $_.resourceGroup -eq $ResourceGroupName -and (-not $Name -or $_.name -eq $Name) })
        if ($Name -and -not $vnets) { Write-Error "Virtual network '$Name' was not found in group '$ResourceGroupName'."; return }
        $vnets | ForEach-Object { ConvertTo-StubVnet $_ }
    }
}

function Get-AzureRmVirtualNetworkSubnetConfig {
    [CmdletBinding()]
    param([Parameter(Mandatory)][AllowNull()]$VirtualNetwork, [Parameter(Mandatory)][string]$Name)
    $subnet = @($VirtualNetwork.Subnets | Where-Object { $_.Name -eq $Name })[0]
    if (-not $subnet) { Write-Error "Subnet '$Name' was not found in virtual network '$($VirtualNetwork.Name)'."; return }
    $subnet
}

function New-AzureRmPublicIpAddress {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$ResourceGroupName,
        [Parameter(Mandatory)][string]$Location, [string]$AllocationMethod = 'Dynamic')
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState -Save {
        param($s)
        if (-not (Find-StubGroup $s $sub $ResourceGroupName)) { return }
        if (Find-StubItem $s.publicIps $sub $ResourceGroupName $Name) { Write-Error "Public IP address '$Name' already exists."; return }
        $ip = @{ subscription = $sub; resourceGroup = $ResourceGroupName; name = $Name; location = $Location; allocationMethod = $AllocationMethod
            id = Get-StubId $sub $ResourceGroupName 'Microsoft.Network/publicIPAddresses' $Name; ipAddress = $null; tags = @{} }
        $s.publicIps += $ip
        ConvertTo-StubPublicIp $ip
    }
}

function Get-AzureRmPublicIpAddress {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$ResourceGroupName)
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState {
        param($s)
        $ip = Find-StubItem $s.publicIps $sub $ResourceGroupName $Name
        if (-not $ip) { Write-Error "Public IP address '$Name' was not found in group '$ResourceGroupName'."; return }
        ConvertTo-StubPublicIp $ip
    }
}

function New-AzureRmNetworkInterface {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$ResourceGroupName, [Parameter(Mandatory)][string]$Location,
        [Parameter(Mandatory)][string]$SubnetId, [string]$PublicIpAddressId)
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState -Save {
        param($s)
        if (-not (Find-StubGroup $s $sub $ResourceGroupName)) { return }
        if ($PublicIpAddressId -and -not ($s.publicIps | Where-Object { $_.id -eq $PublicIpAddressId })) { Write-Error "Public IP address '$PublicIpAddressId' was not found."; return }
        $nic = @{ subscription = $sub; resourceGroup = $ResourceGroupName; name = $Name; location = $Location; subnetId = $SubnetId
            publicIpId = $PublicIpAddressId; id = Get-StubId $sub $ResourceGroupName 'Microsoft.Network/networkInterfaces' $Name }
        $s.networkInterfaces += $nic
        [pscustomobject]@{ Name = $Name; Id = $nic.id; ResourceGroupName = $ResourceGroupName }
    }
}

Export-ModuleMember -Function *-AzureRm*

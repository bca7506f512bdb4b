# Azure stand-in: AzureRM.Compute, virtual machines (built with the VM config cmdlets, then
# created, read, updated, started, stopped and restarted) and the image catalog of cloud.json for
# the locations it lists. See ../AzureRM.Stub.ps1.
. (Join-Path $PSScriptRoot '../AzureRM.Stub.ps1')

function ConvertTo-StubVm($Vm) {
    [pscustomobject]@{
        Name = $Vm.name; ResourceGroupName = $Vm.resourceGroup; Location = $Vm.location
        HardwareProfile = [pscustomobject]@{ VmSize = $Vm.vmSize }
        OSProfile = [pscustomobject]@{ ComputerName = $Vm.computerName; AdminUsername = $Vm.adminUserName }
        StorageProfile = [pscustomobject]@{
            ImageReference = [pscustomobject]@{ Publisher = $Vm.image.publisher; Offer = $Vm.image.offer; Sku = $Vm.image.sku; Version = $Vm.image.version }
            OSDisk = [pscustomobject]@{ Name = $Vm.osDisk.name; VhdUri = $Vm.osDisk.vhdUri; CreateOption = $Vm.osDisk.createOption; OsType = $Vm.osType; DiskSizeGB = $Vm.osDisk.diskSizeGB }
        }
        NetworkProfile = [pscustomobject]@{ NetworkInterfaces = @($Vm.nicIds | ForEach-Object { [pscustomobject]@{ Id = $_ } }) }
        Tag = ConvertTo-StubHashtable $Vm.tags
    }
}

function New-AzureRmVMConfig {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$VMName, [Parameter(Mandatory)][string]$VMSize)
    ConvertTo-StubVm @{ name = $VMName; vmSize = $VMSize; image = @{}; osDisk = @{}; nicIds = @() }
}

function Set-AzureRmVMOperatingSystem {
    [CmdletBinding()]
    param([Parameter(Mandatory)]$VM, [switch]$Windows, [switch]$Linux, [Parameter(Mandatory)][string]$ComputerName,
        [Parameter(Mandatory)][pscredential]$Credential, [switch]$ProvisionVMAgent, [switch]$EnableAutoUpdate)
    if ($Windows -eq $Linux) { Write-Error 'Give either -Windows or -Linux.'; return }
    $VM.OSProfile = [pscustomobject]@{ ComputerName = $ComputerName; AdminUsername = $Credential.UserName }
    $VM.StorageProfile.OSDisk.OsType = if ($Windows) { 'Windows' } else { 'Linux' }
    $VM
}

function Set-AzureRmVMSourceImage {
    [CmdletBinding()]
    param([Parameter(Mandatory)]$VM, [Parameter(Mandatory)][string]$PublisherName, [Parameter(Mandatory)][string]$Offer,
        [Parameter(Mandatory)][string]$Skus, [Parameter(Mandatory)][string]$Version)
    $VM.StorageProfile.ImageReference = [pscustomobject]@{ Publisher = $PublisherName; Offer = $Offer; Sku = $Skus; Version = $Version }
    $VM
}

function Add-AzureRmVMNetworkInterface {
    [CmdletBinding()]
    param([Parameter(Mandatory)]$VM, [Parameter(Mandatory)][string]$Id)
    $VM.NetworkProfile.NetworkInterfaces = @($VM.NetworkProfile.NetworkInterfaces) + [pscustomobject]@{ Id = $Id }
    $VM
}

function Set-AzureRmVMOSDisk {
    [CmdletBinding()]
    param([Parameter(Mandatory)]$VM, [Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$VhdUri,
        [Parameter(Mandatory)][string]$CreateOption, [switch]$Windows, [switch]$Linux)
    $disk = $VM.StorageProfile.OSDisk
    $disk.Name = $Name; $disk.VhdUri = $VhdUri; $disk.CreateOption = $CreateOption
    $VM
}

# The catalog's images at a location; an error for a location the catalog does not list.
function Get-StubImage($State, $Location) {
    if ($State.imageLocations -notcontains $Location) { Write-Error "Location '$Location' is not available for images."; return }
    $State.images
}

function New-AzureRmVM {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ResourceGroupName, [Parameter(Mandatory)][string]$Location, [Parameter(Mandatory)]$VM)
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState -Save {
        param($s)
        if (-not (Find-StubGroup $s $sub $ResourceGroupName)) { return }
        if (Find-StubItem $s.virtualMachines $sub $ResourceGroupName $VM.Name) { Write-Error "Virtual machine '$($VM.Name)' already exists."; return }
        $image = $VM.StorageProfile.ImageReference
        $known = Get-StubImage $s $Location | Where-Object { $_.publisher -eq $image.Publisher -and $_.offer -eq $image.Offer -and $_.sku -eq $image.Sku }
        if (-not $known -or ($image.Version -ne 'latest' -and @($known.versions) -notcontains $image.Version)) {
            Write-Error "Image '$($image.Publisher):$($image.Offer):$($image.Sku):$($image.Version)' is not available in '$Location'."; return
        }
        $nicIds = @($VM.NetworkProfile.NetworkInterfaces | ForEach-Object { $_.Id })
        foreach ($id in $nicIds) { if (-not ($s.networkInterfaces | Where-Object { $_.id -eq $id })) { Write-Error "Network interface '$id' was not found."; return } }
        $disk = $VM.StorageProfile.OSDisk
        $vmRecord = @{ subscription = $sub; resourceGroup = $ResourceGroupName; name = $VM.Name; location = $Location; vmSize = $VM.HardwareProfile.VmSize
            osType = $disk.OsType; computerName = $VM.OSProfile.ComputerName; adminUserName = $VM.OSProfile.AdminUsername
            image = @{ publisher = $image.Publisher; offer = $image.Offer; sku = $image.Sku; version = $image.Version }
            osDisk = @{ name = $disk.Name; vhdUri = $disk.VhdUri; createOption = $disk.CreateOption; diskSizeGB = $null }
            nicIds = $nicIds; power = 'deallocated'; tags = @{} }
        Set-StubPower $s $vmRecord $true
        $s.virtualMachines += $vmRecord
        [pscustomobject]@{ StatusCode = 'OK'; IsSuccessStatusCode = $true }
    }
}

# Runs $VmAction on the VM's record in the state (with -Save, then saves the state); an error when
# there is no such VM.
function Use-StubVm($ResourceGroupName, $Name, [scriptblock]$VmAction, [switch]$Save) {
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState -Save:$Save {
        param($s)
        $record = Find-StubItem $s.virtualMachines $sub $ResourceGroupName $Name
        if (-not $record) { Write-Error "The Resource 'Microsoft.Compute/virtualMachines/$Name' under resource group '$ResourceGroupName' was not found."; return }
        & $VmAction $s $record
    }
}

function Get-AzureRmVM {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ResourceGroupName, [Parameter(Mandatory)][string]$Name, [switch]$Status)
    Use-StubVm $ResourceGroupName $Name {
        param($s, $record)
        if (-not $Status) { return ConvertTo-StubVm $record }
        [pscustomobject]@{ Name = $record.name; ResourceGroupName = $record.resourceGroup; Statuses = @(
            [pscustomobject]@{ Code = 'ProvisioningState/succeeded'; DisplayStatus = 'Provisioning succeeded' },
            [pscustomobject]@{ Code = "PowerState/$($record.power)"; DisplayStatus = "VM $($record.power)" }) }
    }
}

# Stores the size and the OS disk size of the VM object that Get-AzureRmVM gave.
function Update-AzureRmVM {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ResourceGroupName, [Parameter(Mandatory)]$VM)
    $size = $VM.StorageProfile.OSDisk.DiskSizeGB
    $diskSize = 0
    if ($null -ne $size -and "$size" -ne '' -and -not [int]::TryParse("$size", [ref]$diskSize)) {
        Write-Error "Cannot convert value '$size' to type 'System.Int32' for DiskSizeGB."; return
    }
    Use-StubVm -Save $ResourceGroupName $VM.Name {
        param($s, $record)
        $record.vmSize = $VM.HardwareProfile.VmSize
        if ($diskSize) { $record.osDisk.diskSizeGB = $diskSize }
        [pscustomobject]@{ StatusCode = 'OK'; IsSuccessStatusCode = $true }
    }
}

function Start-AzureRmVM {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ResourceGroupName, [Parameter(Mandatory)][string]$Name)
    Use-StubVm -Save $ResourceGroupName $Name { param($s, $record) Set-StubPower $s $record $true; [pscustomobject]@{ Status = 'Succeeded' } }
}

# Deallocates the VM; a Dynamic public IP loses its address.
function Stop-AzureRmVM {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ResourceGroupName, [Parameter(Mandatory)][string]$Name, [switch]$Force)
    Use-StubVm -Save $ResourceGroupName $Name { param($s, $record) Set-StubPower $s $record $false; [pscustomobject]@{ Status = 'Succeeded' } }
}

function Restart-AzureRmVM {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ResourceGroupName, [Parameter(Mandatory)][string]$Name)
    Use-StubVm -Save $ResourceGroupName $Name { param($s, $record) Set-StubPower $s $record $true; [pscustomobject]@{ Status = 'Succeeded' } }
}

function Get-AzureRmVMImagePublisher {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Location)
    Invoke-StubState { param($s) Get-StubImage $s $Location } | ForEach-Object { $_.publisher } | Sort-Object -Unique |
        ForEach-Object { [pscustomobject]@{ PublisherName = [string]$_; Location = $Location } }
}

function Get-AzureRmVMImageOffer {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Location, [Parameter(Mandatory)][string]$PublisherName)
    Invoke-StubState { param($s) Get-StubImage $s $Location } | Where-Object { $_.publisher -eq $PublisherName } | ForEach-Object { $_.offer } | Sort-Object -Unique |
        ForEach-Object { [pscustomobject]@{ Offer = [string]$_; PublisherName = $PublisherName; Location = $Location } }
}

function Get-AzureRmVMImageSku {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Location, [Parameter(Mandatory)][string]$PublisherName, [Parameter(Mandatory)][string]$Offer)
    Invoke-StubState { param($s) Get-StubImage $s $Location } | Where-Object { $_.publisher -eq $PublisherName -and $_.offer -eq $Offer } |
        ForEach-Object { $_.sku } | Sort-Object -Unique | ForEach-Object { [pscustomobject]@{ Skus = [string]$_; Offer = $Offer; PublisherName = $PublisherName; Location = $Location } }
}

function Get-AzureRmVMImage {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Location, [Parameter(Mandatory)][string]$PublisherName, [Parameter(Mandatory)][string]$Offer,
        [Parameter(Mandatory)][string]$Skus)
    Invoke-StubState { param($s) Get-StubImage $s $Location } | Where-Object { $_.publisher -eq $PublisherName -and $_.offer -eq $Offer -and $_.sku -eq $Skus } |
        ForEach-Object { foreach ($version in ($_.versions | Sort-Object)) { [pscustomobject]@{ Version = [string]$version; Skus = $_.sku; Offer = $_.offer; PublisherName = $_.publisher } } }
}

Export-ModuleMember -Function *-AzureRm*

# Azure stand-in: AzureRM.Storage, storage accounts. Their names are global, across every
# subscription. See ../AzureRM.Stub.ps1.
. (Join-Path $PSScriptRoot '../AzureRM.Stub.ps1')

function ConvertTo-StubStorageAccount($Account) {
    [pscustomobject]@{ StorageAccountName = $Account.name; ResourceGroupName = $Account.resourceGroup; Location = $Account.location
        PrimaryEndpoints = [pscustomobject]@{ Blob = "https://$($Account.name).blob.core.windows.net/" }; Tags = ConvertTo-StubHashtable $Account.tags }
}

function New-AzureRmStorageAccount {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ResourceGroupName, [Parameter(Mandatory)][string]$Name,
        [Parameter(Mandatory)][string]$Type, [Parameter(Mandatory)][string]$Location)
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState -Save {
        param($s)
        if (-not (Find-StubGroup $s $sub $ResourceGroupName)) { return }
        if ($s.storageAccounts | Where-Object { $_.name -eq $Name }) { Write-Error "The storage account named $Name is already taken."; return }
        $account = @{ subscription = $sub; resourceGroup = $ResourceGroupName; name = $Name; type = $Type; location = $Location; tags = @{} }
        $s.storageAccounts += $account
        ConvertTo-StubStorageAccount $account
    }
}

function Get-AzureRmStorageAccount {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ResourceGroupName, [Parameter(Mandatory)][string]$Name)
    $sub = Get-StubSubscription; if (-not $sub) { return }
    Invoke-StubState {
        param($s)
        $account = Find-StubItem $s.storageAccounts $sub $ResourceGroupName $Name
        if (-not $account) { Write-Error "Storage account '$Name' was not found in group '$ResourceGroupName'."; return }
        ConvertTo-StubStorageAccount $account
    }
}

function Get-AzureRmStorageAccountNameAvailability {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name)
    if (-not (Get-StubSubscription)) { return }
    $taken = Invoke-StubState { param($s) [bool]($s.storageAccounts | Where-Object { $_.name -eq $Name }) }
    [pscustomobject]@{ NameAvailable = -not $taken; Reason = if ($taken) { 'AlreadyExists' } else { $null } }
}

Export-ModuleMember -Function *-AzureRm*

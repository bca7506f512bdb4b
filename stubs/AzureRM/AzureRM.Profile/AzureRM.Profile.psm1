# Azure stand-in: AzureRM.Profile, signing in and choosing the subscription. The account and the
# subscription belong to the runspace. See ../AzureRM.Stub.ps1.
. (Join-Path $PSScriptRoot '../AzureRM.Stub.ps1')

function Add-AzureRmAccount {
    [CmdletBinding()]
    param([Parameter(Mandatory)][pscredential]$Credential)
    $password = $Credential.GetNetworkCredential().Password
    $account = Invoke-StubState { param($s) @($s.accounts | Where-Object { $_.userName -eq $Credential.UserName -and $_.password -ceq $password })[0] }
    if (-not $account) { Write-Error "AADSTS50126: Invalid username or password for '$($Credential.UserName)'."; return }
    $subscriptions = @($account.subscriptions)
    $global:AzureRmStubContext = @{ Account = $account.userName; Subscriptions = $subscriptions; SubscriptionId = $subscriptions[0] }
    [pscustomobject]@{ Account = $account.userName; SubscriptionId = $subscriptions[0] }
}
Set-Alias -Name Login-AzureRmAccount -Value Add-AzureRmAccount

function Select-AzureRmSubscription {
    [CmdletBinding()]
    param([Parameter(Mandatory)][AllowEmptyString()][string]$SubscriptionId)
    if (-not (Get-StubSubscription)) { return }
    if ($global:AzureRmStubContext.Subscriptions -notcontains $SubscriptionId) {
        Write-Error "Subscription '$SubscriptionId' is not one of the account's subscriptions."; return
    }
    $global:AzureRmStubContext.SubscriptionId = $SubscriptionId
    [pscustomobject]@{ Account = $global:AzureRmStubContext.Account; SubscriptionId = $SubscriptionId }
}

function Get-AzureRmSubscription {
    [CmdletBinding()]
    param()
    if (-not (Get-StubSubscription)) { return }
    foreach ($id in $global:AzureRmStubContext.Subscriptions) { [pscustomobject]@{ SubscriptionId = $id } }
}

Export-ModuleMember -Function *-AzureRm* -Alias Login-AzureRmAccount

# Part of the Azure stand-in (stubs/AzureRM): dot-sourced by each of its script modules. The cloud's
# state is one JSON file, named by AZURERM_STATE (stubs/stand-ins.sh copies it from cloud.json) and
# shared by every runspace and process; the signed-in account and subscription belong to the
# runspace ($global:AzureRmStubContext). Failures are PowerShell errors, as Azure's cmdlets give.

# Runs $Action on the state (a hashtable) while holding the state's lock; with -Save, writes the
# state back afterwards. Returns what $Action returns.
function Invoke-StubState([scriptblock]$StubAction, [switch]$Save) {
    # Names here are unusual on purpose: $StubAction sees this function's variables.
    $stubPath = $env:AZURERM_STATE
    if (-not $stubPath) { throw 'AZURERM_STATE is not set: run the command under stubs/stand-ins.sh' }
    $stubLock = $null
    for ($stubTry = 0; -not $stubLock; $stubTry++) {
        try { $stubLock = [System.IO.File]::Open("$stubPath.lock", 'OpenOrCreate', 'ReadWrite', 'None') }
        catch { if ($stubTry -ge 400) { throw }; Start-Sleep -Milliseconds 50 }
    }
    try {
        $stubState = Get-Content -Raw -LiteralPath $stubPath | ConvertFrom-Json -AsHashtable
        & $StubAction $stubState
        if ($Save) { $stubState | ConvertTo-Json -Depth 20 | Set-Content -LiteralPath $stubPath }
    }
    finally { $stubLock.Dispose() }
}

# The signed-in runspace's subscription id; an error when nobody has signed in.
function Get-StubSubscription {
    if (-not $global:AzureRmStubContext) { Write-Error 'Run Login-AzureRmAccount to login.'; return }
    $global:AzureRmStubContext.SubscriptionId
}

function Get-StubId($Subscription, $Group, $Type, $Name) {
    "/subscriptions/$Subscription/resourceGroups/$Group/providers/$Type/$Name"
}

# The first item of $Items in the subscription (and group, when given) with that name.
function Find-StubItem($Items, $Subscription, $Group, $Name) {
    @($Items | Where-Object { $_.subscription -eq $Subscription -and (-not $Group -or $_.resourceGroup -eq $Group) -and $_.name -eq $Name })[0]
}

function Find-StubGroup($State, $Subscription, $Name) {
    $group = @($State.resourceGroups | Where-Object { $_.subscription -eq $Subscription -and $_.name -eq $Name })[0]
    if (-not $group) { Write-Error "Resource group '$Name' could not be found." }
    $group
}

function ConvertTo-StubHashtable($Tags) {
    $table = @{}
    if ($Tags) { foreach ($key in $Tags.Keys) { $table[$key] = $Tags[$key] } }
    $table
}

# Runs or deallocates a VM: a running VM's NICs give their public IPs an address; deallocating
# releases the address of a Dynamic one.
function Set-StubPower($State, $Vm, [bool]$Running) {
    $Vm.power = if ($Running) { 'running' } else { 'deallocated' }
    foreach ($nicId in @($Vm.nicIds)) {
        $nic = @($State.networkInterfaces | Where-Object { $_.id -eq $nicId })[0]
        $ip = @($State.publicIps | Where-Object { $nic -and $_.id -eq $nic.publicIpId })[0]
        if (-not $ip) { continue }
        if ($Running -and -not $ip.ipAddress) {
            $State.nextAddress = $State.nextAddress + 1
            $ip.ipAddress = '20.42.{0}.{1}' -f [math]::Floor($State.nextAddress / 250), ($State.nextAddress % 250 + 1)
        }
        elseif (-not $Running -and $ip.allocationMethod -eq 'Dynamic') { $ip.ipAddress = $null }
    }
}

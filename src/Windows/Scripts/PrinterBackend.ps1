$script:MinetraMarker = 'BRILETIA-MINETRA Printer Installer v2'
$script:MinetraAuthor = 'Autore: Mario Rossi - mario.rossi@installer.example'

function Stop-MinetraOperation([string]$Code, [string]$Step = 'None') { throw ('MINETRA|' + $Code + '|' + $Step) }

function Get-MinetraHash([string]$Text) {
    $sha = [Security.Cryptography.SHA256]::Create()
    try { [BitConverter]::ToString($sha.ComputeHash([Text.Encoding]::UTF8.GetBytes($Text))).Replace('-', '') } finally { $sha.Dispose() }
}

function Get-MinetraFileHash([string]$Path) { (Get-FileHash -LiteralPath $Path -Algorithm SHA256).Hash }

function Assert-MinetraConfiguration($Request) {
    $s = $Request.Settings
    $text = @($s.PrinterName, $s.DriverName, $s.DriverVersion, $s.IpAddress, $s.PortName, $s.PortNumber, $s.SnmpCommunity, $s.SnmpIndex, $s.MaximumProbeTimeoutSeconds) -join "`n"
    $fingerprint = Get-MinetraHash $text
    if ($fingerprint -ne $s.PlanFingerprint -or $fingerprint -ne $Request.Request.ConfigFingerprint -or $s.DriverVersion -ne $Request.Request.DriverVersion) {
        Stop-MinetraOperation 'SecurityControlFailed' 'Configuration'
    }
}

function Test-MinetraQueue($Printer, $Settings) {
    $Printer.Name -eq $Settings.PrinterName -or [string]$Printer.Comment -eq $script:MinetraAuthor -or
        [string]$Printer.Comment -cmatch ('^' + [regex]::Escape($script:MinetraMarker) + ' [0-9A-F]{64}( pending)?$')
}

function ConvertTo-MinetraVersion($Packed, [string]$Expected) {
    $v = [uint64]$Packed
    $text = '{0}.{1}.{2}.{3}' -f ($v -shr 48), (($v -shr 32) -band 0xFFFF), (($v -shr 16) -band 0xFFFF), ($v -band 0xFFFF)
    if ([version]$text -eq [version]$Expected) { $Expected } else { $text }
}

function Test-MinetraSpooler { (Get-Service -Name Spooler).Status -eq 'Running' }

function Invoke-MinetraInspect($Request) {
    $os = Get-CimInstance -ClassName Win32_OperatingSystem
    $running = Test-MinetraSpooler
    $queues = @(); $ports = @(); $drivers = @()
    if ($running) {
        $queues = @(Get-Printer | ForEach-Object { @{ Name = $_.Name; DriverName = $_.DriverName; PortName = $_.PortName; Shared = [bool]$_.Shared } })
        $ports = @(Get-PrinterPort | ForEach-Object {
                @{ Name = $_.Name; Host = [string]$_.PrinterHostAddress; PortNumber = [int]$_.PortNumber; Protocol = [int]$_.Protocol
                    SnmpEnabled = [bool]$_.SNMPEnabled; SnmpCommunity = $_.SNMPCommunity; SnmpIndex = [int]$_.SNMPIndex }
            })
        $drivers = @(Get-PrinterDriver | ForEach-Object { @{ Name = $_.Name; Version = ConvertTo-MinetraVersion $_.DriverVersion $Request.Settings.DriverVersion } })
    }
    @{
        SupportedWindows = ([string]$os.Version).StartsWith('10.0.') -and [int]$os.BuildNumber -ge 10240
        X64 = [string]$os.OSArchitecture -match '64' -and [string]$os.OSArchitecture -notmatch 'ARM'
        SpoolerRunning = $running; Queues = $queues; Ports = $ports; Drivers = $drivers
    }
}

function Invoke-MinetraEnsure($Request) {
    $s = $Request.Settings; $owner = [string]$Request.Request.OwnerSid
    $script:MinetraStep = 'Configuration'
    Assert-MinetraConfiguration $Request
    if ($owner -notmatch '^S-1-(5-21|12-1)(-\d+){4}$' -or $Request.Comment -cne ($script:MinetraMarker + ' ' + (Get-MinetraHash $owner) + ' pending')) {
        Stop-MinetraOperation 'Ownership' 'Configuration'
    }
    $cache = @{ '8.5.2405.0' = 'driver-kx85-cache'; '8.7.0917.0' = 'driver-cache' }[[string]$s.DriverVersion]
    if (-not $cache) { Stop-MinetraOperation 'Driver' 'Configuration' }
    if (-not (Test-MinetraSpooler)) { Stop-MinetraOperation 'SpoolerStopped' 'Configuration' }

    $script:MinetraStep = 'Driver'
    $installed = @(Get-PrinterDriver | Where-Object { $_.Name -eq $s.DriverName })
    if (-not $installed) {
        $inf = @(Get-ChildItem -LiteralPath (Join-Path $env:ProgramData "BRILETIA-MINETRA\$cache") -Filter *.inf -File -ErrorAction SilentlyContinue)
        if ($inf.Count -ne 1) { Stop-MinetraOperation 'Driver' 'Driver' }
        $null = pnputil.exe /add-driver $inf[0].FullName
        try { Add-PrinterDriver -Name $s.DriverName } catch { Stop-MinetraOperation 'Driver' 'Driver' }
        $installed = @(Get-PrinterDriver | Where-Object { $_.Name -eq $s.DriverName })
    }
    if (-not $installed -or @($installed | Where-Object { (ConvertTo-MinetraVersion $_.DriverVersion $s.DriverVersion) -ne $s.DriverVersion })) {
        Stop-MinetraOperation 'DriverVersionConflict' 'Driver'
    }

    $script:MinetraStep = 'Port'
    $port = Get-PrinterPort -Name $s.PortName -ErrorAction SilentlyContinue
    if (-not $port) {
        Add-PrinterPort -Name $s.PortName -PrinterHostAddress $s.IpAddress -PortNumber $s.PortNumber -SNMP $s.SnmpIndex -SNMPCommunity $s.SnmpCommunity
        $port = Get-PrinterPort -Name $s.PortName
    }
    if ([string]$port.PrinterHostAddress -ne $s.IpAddress -or [int]$port.Protocol -ne 1 -or [int]$port.PortNumber -ne $s.PortNumber -or
        -not $port.SNMPEnabled -or $port.SNMPCommunity -cne $s.SnmpCommunity -or [int]$port.SNMPIndex -ne $s.SnmpIndex) {
        Stop-MinetraOperation 'Port' 'Port'
    }

    $script:MinetraStep = 'Queue'
    $sddl = 'D:P'
    foreach ($sid in $owner, 'S-1-5-18', 'S-1-5-32-544') { $sddl += "(A;;0x000F000C;;;$sid)(A;OIIO;0x000F0030;;;$sid)" }
    $queue = Get-Printer -Name $s.PrinterName -ErrorAction SilentlyContinue
    if (-not $queue) {
        Add-Printer -Name $s.PrinterName -DriverName $s.DriverName -PortName $s.PortName -Comment $Request.Comment -PermissionSDDL $sddl
    }
    elseif ($queue.DriverName -ne $s.DriverName -or $queue.PortName -ne $s.PortName) {
        Set-Printer -Name $s.PrinterName -DriverName $s.DriverName -PortName $s.PortName
    }

    $script:MinetraStep = 'Security'
    Set-Printer -Name $s.PrinterName -Shared $false -Comment $Request.Comment -PermissionSDDL $sddl
    $queue = Get-Printer -Name $s.PrinterName -Full
    if ($queue.DriverName -ne $s.DriverName -or $queue.PortName -ne $s.PortName -or $queue.Shared -or $queue.Comment -cne $Request.Comment -or -not $queue.PermissionSDDL) {
        Stop-MinetraOperation 'Verification' 'Security'
    }
    @{ Ok = $true; Code = $null; Step = 'Security' }
}

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
Remove-TypeData -TypeName System.Array -ErrorAction SilentlyContinue
$script:MinetraStep = 'None'
try {
    $request = $args[0] | ConvertFrom-Json
    switch ([string]$request.Operation) {
        'Inspect' { $reply = Invoke-MinetraInspect $request }
        'Ensure' { $reply = Invoke-MinetraEnsure $request }
        'PlanRemoval' { $reply = Invoke-MinetraRemovalPlan $request }
        'Remove' { $reply = Invoke-MinetraRemove $request }
        'SelectiveInventory' { $reply = @(Invoke-MinetraSelectiveInventory $request | ForEach-Object { $_ }) }
        'PlanSelectiveRemoval' { $reply = Invoke-MinetraSelectivePlan $request }
        'RemoveSelected' { $reply = Invoke-MinetraRemoveSelected $request }
        default { Stop-MinetraOperation 'InvalidHelperPayload' }
    }
}
catch {
    $parts = ([string]$_.Exception.Message).Split('|')
    if ($parts.Length -eq 3 -and $parts[0] -eq 'MINETRA') { $reply = @{ Ok = $false; Code = $parts[1]; Step = $parts[2] } }
    else { $reply = @{ Ok = $false; Code = 'PrinterOperationFailed'; Step = $script:MinetraStep } }
}
ConvertTo-Json -InputObject $reply -Depth 10 -Compress

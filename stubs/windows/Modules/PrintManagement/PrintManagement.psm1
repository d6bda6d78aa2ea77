# Stands in for the print spooler and the commands the backend scripts call: PrintManagement,
# pnputil.exe, Get-CimInstance, Get-Service, Restart-Service. The machine is the JSON file named by $env:MINETRA_SPOOLER_STATE:
# { Os:{Version,BuildNumber,OSArchitecture}, Spooler:"Running", Printers:[{Name,DriverName,PortName,Shared,Type,Comment,
#   PermissionSDDL,JobCount,Default}], Ports:[{Name,PrinterHostAddress,PortNumber,Protocol,SNMPEnabled,SNMPCommunity,SNMPIndex}],
#   Drivers:[{Name,DriverVersion,PrinterEnvironment,InfPath,DriverPath,ConfigFile,DataFile,DependentFiles}],
#   Packages:[{Driver,OriginalFileName,ProviderName,ClassName,Version,Models}] }
# Driver Store, INF and spool folders lie under $env:SystemRoot. There are no file locks or processes here.

function Read-State { Get-Content -Raw $env:MINETRA_SPOOLER_STATE | ConvertFrom-Json }
function Save-State($State) { $State | ConvertTo-Json -Depth 8 | Set-Content $env:MINETRA_SPOOLER_STATE }
function Find-Item($State, $List, $Name) { @($State.$List | Where-Object { $_.Name -eq $Name })[0] }
function Set-Entry($State, $List, $Item, $Name) { $State.$List = @(@($State.$List | Where-Object { $_.Name -ne $Name }) + $Item | Where-Object { $_ }) }

function Get-Printer {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Name, [switch]$Full)
    $s = Read-State
    if (-not $Name) { return $s.Printers }
    $p = Find-Item $s Printers $Name; if ($p) { $p } else { Write-Error "No printer found: $Name" }
}
function Add-Printer {
    [CmdletBinding()] param([string]$Name, [string]$DriverName, [string]$PortName, [string]$Comment, [string]$PermissionSDDL, [switch]$Shared)
    $s = Read-State
    if (Find-Item $s Printers $Name) { return Write-Error "Printer exists: $Name" }
    if (-not (Find-Item $s Drivers $DriverName) -or -not (Find-Item $s Ports $PortName)) { return Write-Error 'No such driver or port.' }
    Set-Entry $s Printers ([pscustomobject]@{ Name = $Name; DriverName = $DriverName; PortName = $PortName; Shared = [bool]$Shared; Type = 'Local'; Comment = $Comment; PermissionSDDL = $PermissionSDDL; JobCount = 0; Default = $false }) $Name
    Save-State $s
}
function Set-Printer {
    [CmdletBinding()] param([string]$Name, [string]$DriverName, [string]$PortName, [string]$Comment, [string]$PermissionSDDL, [bool]$Shared)
    $s = Read-State; $p = Find-Item $s Printers $Name
    if (-not $p) { return Write-Error "No printer found: $Name" }
    foreach ($k in 'DriverName', 'PortName', 'Comment', 'PermissionSDDL', 'Shared') { if ($PSBoundParameters.ContainsKey($k)) { $p.$k = $PSBoundParameters[$k] } }
    Save-State $s
}
function Remove-Printer {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Name)
    $s = Read-State
    if (-not (Find-Item $s Printers $Name)) { return Write-Error "No printer found: $Name" }
    Set-Entry $s Printers $null $Name; Save-State $s
}
function Get-PrintJob {
    [CmdletBinding()] param([string]$PrinterName)
    $p = Find-Item (Read-State) Printers $PrinterName
    if (-not $p) { return Write-Error "No printer found: $PrinterName" }
    for ($i = 1; $i -le $p.JobCount; $i++) { [pscustomobject]@{ Id = $i; PrinterName = $PrinterName } }
}

function Get-PrinterPort {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Name)
    $s = Read-State
    if (-not $Name) { return $s.Ports }
    $p = Find-Item $s Ports $Name; if ($p) { $p } else { Write-Error "No port found: $Name" }
}
function Add-PrinterPort {
    [CmdletBinding()] param([string]$Name, [string]$PrinterHostAddress, [uint32]$PortNumber = 9100, [uint32]$SNMP, [string]$SNMPCommunity)
    $s = Read-State
    if (Find-Item $s Ports $Name) { return Write-Error "Port exists: $Name" }
    Set-Entry $s Ports ([pscustomobject]@{ Name = $Name; PrinterHostAddress = $PrinterHostAddress; PortNumber = $PortNumber; Protocol = 1; SNMPEnabled = $SNMP -gt 0; SNMPCommunity = $SNMPCommunity; SNMPIndex = $SNMP }) $Name
    Save-State $s
}
function Remove-PrinterPort {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Name)
    $s = Read-State
    if (-not (Find-Item $s Ports $Name) -or @($s.Printers | Where-Object { $_.PortName -eq $Name })) { return Write-Error "The port is in use: $Name" }
    Set-Entry $s Ports $null $Name; Save-State $s
}

function Get-PrinterDriver {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Name, [string]$PrinterEnvironment)
    $d = @((Read-State).Drivers | Where-Object { (-not $Name -or $_.Name -eq $Name) -and (-not $PrinterEnvironment -or $_.PrinterEnvironment -eq $PrinterEnvironment) })
    if ($Name -and -not $d) { return Write-Error "No driver found: $Name" }
    $d
}
function Add-PrinterDriver {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Name, [string]$PrinterEnvironment = 'Windows x64', [string]$InfPath)
    $s = Read-State
    $package = @($s.Packages | Where-Object { $_.Models -contains $Name -and (-not $InfPath -or $_.OriginalFileName -eq $InfPath) })[-1]
    if (-not $package) { return Write-Error "Driver not in the driver store: $Name" }
    $spool = [IO.Path]::Combine($env:SystemRoot, 'System32', 'spool', 'drivers', 'x64', '3')
    $null = New-Item -ItemType Directory -Force $spool
    $files = foreach ($f in Get-ChildItem -File (Split-Path $package.OriginalFileName) | Where-Object { $_.Extension -notin '.inf', '.cat' }) { Copy-Item $f.FullName $spool -Force; Join-Path $spool $f.Name }
    $inf = Get-Content -Raw $package.OriginalFileName; $v = [version]$package.Version
    $role = @{}; foreach ($k in 'DriverFile', 'ConfigFile', 'DataFile') { $m = [regex]::Match($inf, "(?m)^\s*$k\s*=\s*(\S+)"); if ($m.Success) { $role[$k] = Join-Path $spool $m.Groups[1].Value } }
    Set-Entry $s Drivers ([pscustomobject]@{ Name = $Name; DriverVersion = ([uint64]$v.Major -shl 48) + ([uint64]$v.Minor -shl 32) + ([uint64]$v.Build -shl 16) + $v.Revision
        PrinterEnvironment = $PrinterEnvironment; InfPath = $package.OriginalFileName; DriverPath = $role.DriverFile; ConfigFile = $role.ConfigFile; DataFile = $role.DataFile
        DependentFiles = @($files | Where-Object { $role.Values -notcontains $_ }) }) $Name
    Save-State $s
}
function Remove-PrinterDriver {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Name, [string]$PrinterEnvironment, [switch]$RemoveFromDriverStore)
    $s = Read-State; $d = Find-Item $s Drivers $Name
    if (-not $d -or @($s.Printers | Where-Object { $_.DriverName -eq $Name })) { return Write-Error "The printer driver is in use: $Name" }
    Set-Entry $s Drivers $null $Name
    if ($RemoveFromDriverStore -and -not @($s.Drivers | Where-Object { $_.InfPath -eq $d.InfPath })) { Remove-Package $s $d.InfPath }
    Save-State $s
}

function Remove-Package($State, $OriginalFileName) {
    foreach ($p in $State.Packages | Where-Object { $_.OriginalFileName -eq $OriginalFileName }) { Remove-Item ([IO.Path]::Combine($env:SystemRoot, 'INF', $p.Driver)) }
    Remove-Item -Recurse -Force (Split-Path $OriginalFileName)
    $State.Packages = @($State.Packages | Where-Object { $_.OriginalFileName -ne $OriginalFileName })
}
function pnputil.exe {
    $s = Read-State; $global:LASTEXITCODE = 0; $target = $args[1]
    if ($args[0] -eq '/add-driver') {
        $inf = Get-Content -Raw $target; $name = Split-Path -Leaf $target
        $hash = (Get-FileHash $target).Hash.Substring(0, 16).ToLower()
        $folder = [IO.Path]::Combine($env:SystemRoot, 'System32', 'DriverStore', 'FileRepository', "$($name.ToLower())_amd64_$hash")
        $original = Join-Path $folder $name
        if ($s.Packages.OriginalFileName -contains $original) { return }
        $null = New-Item -ItemType Directory -Force $folder; Copy-Item (Join-Path (Split-Path $target) '*') $folder -Recurse
        $number = 1; while ($s.Packages.Driver -contains "oem$number.inf") { $number++ }
        $null = New-Item -ItemType Directory -Force ([IO.Path]::Combine($env:SystemRoot, 'INF')); Copy-Item $target ([IO.Path]::Combine($env:SystemRoot, 'INF', "oem$number.inf"))
        $s.Packages = @($s.Packages) + [pscustomobject]@{ Driver = "oem$number.inf"; OriginalFileName = $original; ProviderName = 'Kyocera'; ClassName = 'Printer'
            Version = [regex]::Match($inf, 'DriverVer\s*=\s*[^,]*,\s*([\d.]+)').Groups[1].Value; Models = @([regex]::Matches($inf, '(?m)^\s*"([^"]+)"\s*=') | ForEach-Object { $_.Groups[1].Value } | Select-Object -Unique) }
        "Published Name: oem$number.inf"
    } elseif ($args[0] -eq '/delete-driver') {
        $package = @($s.Packages | Where-Object { $_.Driver -eq $target })[0]
        if (-not $package -or $s.Drivers.InfPath -contains $package.OriginalFileName) { $global:LASTEXITCODE = 1; return 'Failed to delete driver package.' }
        Remove-Package $s $package.OriginalFileName
    } else { $global:LASTEXITCODE = 87; return }
    Save-State $s
}

function Get-CimInstance {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$ClassName)
    $s = Read-State
    if ($ClassName -eq 'Win32_OperatingSystem') { return $s.Os }
    foreach ($p in $s.Printers) { [pscustomobject]@{ Name = $p.Name; Default = [bool]$p.Default; Local = $true; Network = $false; Shared = [bool]$p.Shared } }
}
function Get-Service {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Name)
    [pscustomobject]@{ Name = $Name; Status = (Read-State).Spooler }
}
function Restart-Service {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Name, [switch]$Force)
    $s = Read-State; $s.Spooler = 'Running'; Save-State $s
}

Export-ModuleMember -Function Get-Printer, Add-Printer, Set-Printer, Remove-Printer, Get-PrintJob, Get-PrinterPort, Add-PrinterPort, Remove-PrinterPort,
    Get-PrinterDriver, Add-PrinterDriver, Remove-PrinterDriver, pnputil.exe, Get-CimInstance, Get-Service, Restart-Service

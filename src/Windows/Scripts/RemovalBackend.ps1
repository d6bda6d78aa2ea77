function Get-MinetraSpoolFolder {
    if ($env:SystemRoot) { [IO.Path]::Combine($env:SystemRoot, 'System32', 'spool', 'drivers', 'x64', '3') }
}

function Get-MinetraDriverPackages {
    if (-not $env:SystemRoot) { return }
    foreach ($inf in Get-ChildItem -LiteralPath ([IO.Path]::Combine($env:SystemRoot, 'INF')) -Filter 'oem*.inf' -File -ErrorAction SilentlyContinue) {
        @{ Name = $inf.Name; Sha256 = Get-MinetraFileHash $inf.FullName }
    }
}

function Get-MinetraInfHash($Driver) {
    if ($Driver.InfPath -and (Test-Path -LiteralPath $Driver.InfPath -PathType Leaf)) { Get-MinetraFileHash $Driver.InfPath }
}

function Get-MinetraDriverFiles($Registrations, $Remaining) {
    $folder = Get-MinetraSpoolFolder
    if (-not $folder -or -not (Test-Path -LiteralPath $folder)) { return }
    $used = @($Remaining | ForEach-Object { @($_.DriverPath, $_.ConfigFile, $_.DataFile) + @($_.DependentFiles) } | Where-Object { $_ } | Split-Path -Leaf)
    $names = @($Registrations | ForEach-Object { @($_.DriverPath, $_.ConfigFile, $_.DataFile) + @($_.DependentFiles) } | Where-Object { $_ } | Split-Path -Leaf)
    if (-not $Registrations) { $names = @($script:MinetraKnownDriverFiles) }
    foreach ($name in $names | Sort-Object -Unique) {
        $path = Join-Path $folder $name
        if ($script:MinetraKnownDriverFiles -contains $name -and $used -notcontains $name -and (Test-Path -LiteralPath $path -PathType Leaf)) {
            @{ Path = $path; Sha256 = Get-MinetraFileHash $path }
        }
    }
}

function Get-MinetraRemovalPlan($Request, [bool]$ForceRemoval) {
    $s = $Request.Settings
    $running = Test-MinetraSpooler
    $printers = @(); $ports = @(); $drivers = @(); $packages = @(); $defaults = @()
    if ($running) {
        $printers = @(Get-Printer); $ports = @(Get-PrinterPort); $drivers = @(Get-PrinterDriver); $packages = @(Get-MinetraDriverPackages)
        $defaults = @(Get-CimInstance -ClassName Win32_Printer | Where-Object { $_.Default } | ForEach-Object { $_.Name })
    }
    $main = @($printers | Where-Object { $_.Name -eq $s.PrinterName })[0]
    $queues = @($printers | Where-Object { Test-MinetraQueue $_ $s })
    $queueNames = @($queues | ForEach-Object { $_.Name })
    $others = @($printers | Where-Object { $queueNames -notcontains $_.Name })

    $portNames = @(@($queues | ForEach-Object { $_.PortName }) + $s.PortName | Sort-Object -Unique)
    $usedPorts = @($others | ForEach-Object { $_.PortName })
    $removedPorts = @($ports | Where-Object { $portNames -contains $_.Name -and $_.PrinterHostAddress -and $usedPorts -notcontains $_.Name })
    $portUsers = @($others | Where-Object { $portNames -contains $_.PortName } | ForEach-Object { $_.Name })

    $ours = @($drivers | Where-Object { $_.Name -eq $s.DriverName })
    $driverUsers = @($others | Where-Object { $_.DriverName -eq $s.DriverName } | ForEach-Object { $_.Name })
    $removable = $ours.Count -gt 0 -and $driverUsers.Count -eq 0
    $registrations = @(); if ($removable) { $registrations = $ours }
    $remaining = @($drivers | Where-Object { -not $removable -or $_.Name -ne $s.DriverName })

    $cacheHashes = @('driver-kx85-cache', 'driver-cache' | ForEach-Object { Join-Path $env:ProgramData "BRILETIA-MINETRA\$_" } |
            Where-Object { Test-Path -LiteralPath $_ } | ForEach-Object { Get-ChildItem -LiteralPath $_ -Filter *.inf -File } | ForEach-Object { Get-MinetraFileHash $_.FullName })
    $ourHashes = @($registrations | ForEach-Object { Get-MinetraInfHash $_ })
    if (-not $ours) { $ourHashes = $cacheHashes }
    $removedPackages = @()
    foreach ($package in $packages | Where-Object { $ourHashes -contains $_.Sha256 }) {
        $sharing = @($remaining | Where-Object { (Get-MinetraInfHash $_) -eq $package.Sha256 } | ForEach-Object { $_.Name })
        if ($sharing) { $driverUsers += $sharing } else { $removedPackages += $package }
    }
    $files = @(Get-MinetraDriverFiles $registrations $remaining)

    $jobs = 0; foreach ($q in $queues) { $jobs += [int]$q.JobCount }
    $blocked = $null
    if (-not $running) { $blocked = 'SpoolerStopped' }
    elseif ($jobs -gt 0 -and -not $ForceRemoval) { $blocked = 'PrintJobsPending' }
    $root = Join-Path $env:ProgramData 'BRILETIA-MINETRA'
    $preferenceQueues = @(@($queues | ForEach-Object { $_.Name }) + $s.PrinterName | Sort-Object -Unique)
    $userPreferences = $false
    foreach ($key in 'HKCU:\Printers\DevModePerUser', 'HKCU:\Printers\DevModes2') {
        $values = Get-ItemProperty -LiteralPath $key -ErrorAction SilentlyContinue
        if ($values -and @($preferenceQueues | Where-Object { $null -ne $values.$_ })) { $userPreferences = $true }
    }
    $plan = @{
        QueueName = $(if ($main) { $main.Name } else { $null })
        ManualQueue = [bool]($main -and $main.Comment -ne $script:MinetraAuthor -and -not ([string]$main.Comment).StartsWith($script:MinetraMarker + ' '))
        Jobs = $jobs
        IsDefault = [bool]@($queues | Where-Object { $defaults -contains $_.Name })
        DriverName = $s.DriverName
        DriverVersion = $(if ($ours) { ConvertTo-MinetraVersion $ours[0].DriverVersion $s.DriverVersion } else { $null })
        DriverPresent = $ours.Count -gt 0
        DriverRemovable = $removable
        DriverUsedBy = @($driverUsers | Sort-Object -Unique)
        PortName = $(if (@($removedPorts | Where-Object { $_.Name -eq $s.PortName })) { $s.PortName } else { $null })
        PortUsedBy = $portUsers
        Packages = $removedPackages
        PackageDriverNames = @($registrations | ForEach-Object { $_.Name } | Sort-Object -Unique)
        PreferenceQueues = $preferenceQueues
        DownloadCachePresent = (Test-Path -LiteralPath (Join-Path $root 'driver-kx85-cache')) -or (Test-Path -LiteralPath (Join-Path $root 'driver-cache'))
        SettingsFilePresent = Test-Path -LiteralPath (Join-Path $root 'printer-settings.json')
        UserPreferencesPresent = $userPreferences
        FullRemoval = $true
        DriverRegistrations = @($registrations | ForEach-Object { @{ Name = $_.Name; Environment = $_.PrinterEnvironment; Signature = ConvertTo-MinetraVersion $_.DriverVersion $s.DriverVersion } })
        DriverFiles = $files
        ForceRemoval = $ForceRemoval
        QueuesToRemove = @($queues | ForEach-Object { @{ Name = $_.Name; DriverName = $_.DriverName; PortName = $_.PortName; Jobs = [int]$_.JobCount; Shared = [bool]$_.Shared; IsDefault = $defaults -contains $_.Name } })
        PortsToRemove = @($removedPorts | ForEach-Object { @{ Name = $_.Name; Host = [string]$_.PrinterHostAddress; Protocol = [int]$_.Protocol; PortNumber = [int]$_.PortNumber } })
        BlockedCode = $blocked
    }
    $work = $queues.Count + $removedPorts.Count + $registrations.Count + $removedPackages.Count + $files.Count
    $plan.CanProceed = -not $blocked -and ($work -gt 0 -or $plan.DownloadCachePresent -or $plan.SettingsFilePresent -or $userPreferences)
    $canonical = @($plan.QueuesToRemove | ForEach-Object { 'queue|' + $_.Name + '|' + $_.DriverName + '|' + $_.PortName }) +
        @($plan.PortsToRemove | ForEach-Object { 'port|' + $_.Name + '|' + $_.Host + '|' + $_.PortNumber }) +
        @($plan.DriverRegistrations | ForEach-Object { 'driver|' + $_.Name + '|' + $_.Environment + '|' + $_.Signature }) +
        @($removedPackages | ForEach-Object { 'package|' + $_.Name + '|' + $_.Sha256 }) +
        @($files | ForEach-Object { 'file|' + $_.Path + '|' + $_.Sha256 }) + ('force|' + $ForceRemoval)
    $plan.Fingerprint = Get-MinetraHash ($canonical -join "`n")
    $plan
}

function Invoke-MinetraRemovalPlan($Request) { Get-MinetraRemovalPlan $Request ([bool]$Request.ForceRemoval) }

function Clear-MinetraDriverLocks([string[]]$Paths, [bool]$AllowSpoolerRestart) {
    $result = @{ Closed = 0; Restarted = $false }
    try {
        if (-not ('Minetra.DriverLocks' -as [type])) { Add-Type -TypeDefinition $script:MinetraDriverLocksSource }
        $holders = @([Minetra.DriverLocks]::Holders($Paths) | ForEach-Object { Get-Process -Id $_ -ErrorAction SilentlyContinue })
        foreach ($process in $holders | Where-Object { $_.ProcessName -eq 'PrintIsolationHost' }) {
            Stop-Process -Id $process.Id -Force; $result.Closed++
        }
        if ($AllowSpoolerRestart -and @($holders | Where-Object { $_.ProcessName -eq 'spoolsv' }) -and -not @(Get-Printer | Where-Object { $_.JobCount -gt 0 })) {
            Restart-Service -Name Spooler -Force; $result.Restarted = $true
        }
    }
    catch { }
    $result
}

function Remove-MinetraDriverFiles($Files, [bool]$AllowSpoolerRestart) {
    $result = @{ Remaining = 0; RestartRequired = $false; Closed = 0; Restarted = $false }
    $left = @($Files | Where-Object { (Test-Path -LiteralPath $_.Path) -and (Get-MinetraFileHash $_.Path) -eq $_.Sha256 })
    foreach ($attempt in 1, 2) {
        foreach ($file in $left) { Remove-Item -LiteralPath $file.Path -Force -ErrorAction SilentlyContinue }
        $left = @($left | Where-Object { Test-Path -LiteralPath $_.Path })
        if (-not $left -or $attempt -eq 2) { break }
        $freed = Clear-MinetraDriverLocks @($left | ForEach-Object { $_.Path }) $AllowSpoolerRestart
        $result.Closed += $freed.Closed; $result.Restarted = $result.Restarted -or $freed.Restarted
    }
    foreach ($file in $left) {
        try { if ([Minetra.DriverLocks]::DeleteAtReboot($file.Path)) { $result.RestartRequired = $true } } catch { }
    }
    $result.Remaining = @($Files | Where-Object { Test-Path -LiteralPath $_.Path }).Count
    $result
}

function Invoke-MinetraRemove($Request) {
    $s = $Request.Settings; $r = $Request.Request
    $script:MinetraStep = 'Configuration'
    Assert-MinetraConfiguration $Request
    $script:MinetraStep = 'Removal'
    $plan = Get-MinetraRemovalPlan $Request ([bool]$r.ForceRemoval)
    if (-not $r.PlanFingerprint -or $plan.Fingerprint -ne $r.PlanFingerprint) { Stop-MinetraOperation 'RemovalNotApproved' 'Removal' }
    if (-not $plan.CanProceed) { Stop-MinetraOperation $(if ($plan.BlockedCode) { $plan.BlockedCode } else { 'RemovalNotApproved' }) 'Removal' }

    foreach ($queue in $plan.QueuesToRemove) { Remove-Printer -Name $queue.Name -ErrorAction SilentlyContinue }
    foreach ($port in $plan.PortsToRemove) { Remove-PrinterPort -Name $port.Name -ErrorAction SilentlyContinue }
    $closed = 0; $restarted = $false; $packageRestart = $false
    $files = @{ Remaining = 0; RestartRequired = $false; Closed = 0; Restarted = $false }
    if ($r.RemoveDriver) {
        foreach ($driver in $plan.DriverRegistrations) {
            foreach ($attempt in 1, 2) {
                Remove-PrinterDriver -Name $driver.Name -PrinterEnvironment $driver.Environment -ErrorAction SilentlyContinue
                if ($attempt -eq 2 -or -not (Get-PrinterDriver -Name $driver.Name -PrinterEnvironment $driver.Environment -ErrorAction SilentlyContinue)) { break }
                $freed = Clear-MinetraDriverLocks @($plan.DriverFiles | ForEach-Object { $_.Path }) ([bool]$r.AllowSpoolerRestart)
                $closed += $freed.Closed; $restarted = $restarted -or $freed.Restarted
            }
        }
        $present = @(Get-MinetraDriverPackages)
        foreach ($package in $plan.Packages | Where-Object { $p = $_; @($present | Where-Object { $_.Name -eq $p.Name -and $_.Sha256 -eq $p.Sha256 }) }) {
            $null = pnputil.exe /delete-driver $package.Name
            if ($LASTEXITCODE -eq 3010) { $packageRestart = $true }
        }
        $files = Remove-MinetraDriverFiles $plan.DriverFiles ([bool]$r.AllowSpoolerRestart)
    }

    $printers = @(Get-Printer)
    $gone = @($plan.QueuesToRemove | Where-Object { $name = $_.Name; -not @($printers | Where-Object { $_.Name -eq $name }) })
    $drivers = @(Get-PrinterDriver)
    $packages = @(Get-MinetraDriverPackages | ForEach-Object { $_.Name })
    $driverGone = -not @($plan.DriverRegistrations | Where-Object { $d = $_; @($drivers | Where-Object { $_.Name -eq $d.Name -and $_.PrinterEnvironment -eq $d.Environment }) })
    $removal = @{
        QueueRemoved = $plan.QueuesToRemove.Count -gt 0 -and $gone.Count -eq $plan.QueuesToRemove.Count
        QueueAbsent = $gone.Count -eq $plan.QueuesToRemove.Count -and -not @($printers | Where-Object { $_.Name -eq $s.PrinterName })
        DriverRemoved = [bool]$r.RemoveDriver -and $driverGone
        DriverRetained = [bool]@($drivers | Where-Object { $_.Name -eq $s.DriverName })
        RequestedDriverRemoval = [bool]$r.RemoveDriver
        PackageRemoved = [bool]$r.RemoveDriver -and -not @($plan.Packages | Where-Object { $packages -contains $_.Name })
        PortRemoved = -not @($plan.PortsToRemove | Where-Object { @(Get-PrinterPort -Name $_.Name -ErrorAction SilentlyContinue) })
        RestartRequired = $packageRestart -or $files.RestartRequired
        DriverFilesRemoved = [bool]$r.RemoveDriver -and $files.Remaining -eq 0
        DriverFilesRemaining = $files.Remaining
        SpoolerRestarted = $restarted -or $files.Restarted
        IsolatedHostsClosed = $closed + $files.Closed
        PackageRestartRequired = $packageRestart
    }
    @{ Ok = $true; Code = $null; Step = 'Removal'; Removal = $removal }
}

function Get-MinetraSelectiveState($Settings) {
    if (-not (Test-MinetraSpooler)) { Stop-MinetraOperation 'SpoolerStopped' $script:MinetraStep }
    $printers = @(Get-Printer); $ports = @(Get-PrinterPort); $drivers = @(Get-PrinterDriver)
    $cim = @(Get-CimInstance -ClassName Win32_Printer)
    $ours = @($printers | Where-Object { Test-MinetraQueue $_ $Settings })
    $ourNames = @($ours | ForEach-Object { $_.Name })
    $ourPorts = @(@($ours | ForEach-Object { $_.PortName }) + $Settings.PortName)
    $ourDrivers = @(@($ours | ForEach-Object { $_.DriverName }) + $Settings.DriverName)
    $queues = foreach ($p in $printers) {
        $name = [string]$p.Name
        $port = @($ports | Where-Object { $_.Name -eq $p.PortName })[0]
        $regs = @($drivers | Where-Object { $_.Name -eq $p.DriverName })
        $w = @($cim | Where-Object { $_.Name -eq $name })[0]
        $address = ''; if ($port) { $address = [string]$port.PrinterHostAddress }
        $associated = $ourNames -contains $name
        $reasons = @()
        if ($associated) { $reasons += 'Coda MINETRA' }
        if ([string]$p.DriverName -match 'Kyocera') { $reasons += 'Driver Kyocera' }
        if ($ourPorts -contains $p.PortName) { $reasons += 'Stessa porta di MINETRA' }
        if ($address -and $address -eq $Settings.IpAddress) { $reasons += 'Stesso IP/host di MINETRA' }
        if ($ourDrivers -contains $p.DriverName) { $reasons += 'Stesso driver di MINETRA' }
        if (-not $regs) { $reasons += 'Configurazione incompleta: driver mancante' }
        if (-not $port) { $reasons += 'Configurazione incompleta: porta mancante' }
        $protection = @()
        if ($p.Shared -or $w.Shared) { $protection += 'Condivisa' }
        if ([string]$p.Type -eq 'Connection' -or $name.StartsWith('\\') -or $w.Network -or ($w -and -not $w.Local)) { $protection += 'Remota' }
        if ("$name|$($p.DriverName)" -match 'Microsoft (Print to PDF|XPS Document Writer|Shared Fax|Software Printer)|OneNote|Easy Print' -or
            [string]$p.PortName -match '^(PORTPROMPT|nul|FILE|XPSPort|SHRFAX|TS\d+):?$|OneNote') { $protection += 'Di sistema' }
        if (-not $w) { $protection += 'Identità non verificabile' }
        $status = 'Nessun lavoro in coda'
        if ([int]$p.JobCount) { $status = 'Lavori in coda: ' + [int]$p.JobCount }
        if (-not $regs -or -not $port) { $status = 'Configurazione incompleta' }
        $association = 'Appartenenza a MINETRA non verificata'
        if ($name -eq $Settings.PrinterName) { $association = 'Coda principale MINETRA' }
        elseif ($associated) { $association = 'Associata a MINETRA (commento di installazione)' }
        $state = @($name, $p.DriverName, $p.PortName, $address, $port.PortNumber, [bool]$p.Shared, $p.Type, $p.Comment) +
            @($regs | ForEach-Object { $_.PrinterEnvironment + '=' + $_.DriverVersion })
        @{
            QueueId = (Get-MinetraHash ($name, $p.DriverName, $p.PortName -join "`n")).Substring(0, 16)
            Name = $name; DriverName = [string]$p.DriverName; PortName = [string]$p.PortName; Address = $address
            Status = $status; Association = $association; Associated = $associated; Protection = $protection -join '; '
            CanSelect = $reasons.Count -gt 0 -and $protection.Count -eq 0; Signature = Get-MinetraHash ($state -join "`n")
            IsDefault = [bool]$w.Default; Reasons = $reasons
        }
    }
    @{ Printers = $printers; Ports = $ports; Drivers = $drivers; Queues = @($queues) }
}

function Invoke-MinetraSelectiveInventory($Request) { (Get-MinetraSelectiveState $Request.Settings).Queues }

function Get-MinetraSelectiveRemovalPlan($Request, $Ids, [string]$Code) {
    $state = Get-MinetraSelectiveState $Request.Settings
    $chosen = @(foreach ($id in @($Ids | ForEach-Object { [string]$_ } | Sort-Object -Unique)) {
            $q = @($state.Queues | Where-Object { $_.QueueId -eq $id })[0]
            if (-not $q -or -not $q.CanSelect) { Stop-MinetraOperation $Code $script:MinetraStep }
            $q
        })
    if (-not $chosen) { Stop-MinetraOperation $Code $script:MinetraStep }
    $names = @($chosen | ForEach-Object { $_.Name })
    $others = @($state.Printers | Where-Object { $names -notcontains $_.Name })
    $keep = @(); $ports = @(); $regs = @(); $packages = @(); $unresolved = @()
    foreach ($n in @($chosen | ForEach-Object { $_.PortName } | Sort-Object -Unique)) {
        $users = @($others | Where-Object { $_.PortName -eq $n } | ForEach-Object { $_.Name })
        $port = @($state.Ports | Where-Object { $_.Name -eq $n })[0]
        if ($users) { $keep += @{ For = $n; Text = "Porta $n, usata anche da: " + ($users -join ', ') } }
        elseif ($port) { $ports += @{ Name = $n; Host = [string]$port.PrinterHostAddress; Protocol = [int]$port.Protocol; PortNumber = [int]$port.PortNumber } }
    }
    foreach ($n in @($chosen | ForEach-Object { $_.DriverName } | Sort-Object -Unique)) {
        $users = @($others | Where-Object { $_.DriverName -eq $n } | ForEach-Object { $_.Name })
        if ($users) { $keep += @{ For = $n; Text = "Driver $n, usato anche da: " + ($users -join ', ') } }
        else { $regs += @($state.Drivers | Where-Object { $_.Name -eq $n }) }
    }
    $regNames = @($regs | ForEach-Object { $_.Name })
    $remaining = @($state.Drivers | Where-Object { $regNames -notcontains $_.Name })
    $store = @(Get-MinetraDriverPackages)
    foreach ($inf in @($regs | ForEach-Object { [string]$_.InfPath } | Where-Object { $_ } | Sort-Object -Unique)) {
        $owner = @($regs | Where-Object { $_.InfPath -eq $inf })[0].Name
        $hash = $null; if (Test-Path -LiteralPath $inf -PathType Leaf) { $hash = Get-MinetraFileHash $inf }
        $package = @($store | Where-Object { $hash -and $_.Sha256 -eq $hash })[0]
        $sharing = @($remaining | Where-Object { $_.InfPath -eq $inf } | ForEach-Object { $_.Name } | Sort-Object -Unique)
        if ($sharing) { $keep += @{ For = $owner; Text = "Pacchetto $($package.Name) del driver $owner, usato anche dai driver: " + ($sharing -join ', ') } }
        elseif ($package) { $packages += @{ For = $owner; Inf = $inf; Name = $package.Name; Sha256 = $hash } }
        else { $unresolved += "Pacchetto del driver $owner non trovato nel Driver Store: $inf" }
    }
    $files = @(); if ($regs) { $files = @(Get-MinetraDriverFiles $regs $remaining) }
    $drivers = @($regs | ForEach-Object { @{ Name = $_.Name; Environment = [string]$_.PrinterEnvironment; Signature = ConvertTo-MinetraVersion $_.DriverVersion $Request.Settings.DriverVersion } })
    $plan = @{
        Queues = $chosen; Ports = $ports; Drivers = $drivers; Packages = @($packages | ForEach-Object { @{ Name = $_.Name; Sha256 = $_.Sha256 } })
        Retained = @($keep | ForEach-Object { $_.Text }); Files = $files; Unresolved = $unresolved
    }
    $canonical = @($chosen | ForEach-Object { 'queue|' + $_.QueueId + '|' + $_.Signature }) +
        @($ports | ForEach-Object { 'port|' + $_.Name + '|' + $_.Host + '|' + $_.PortNumber }) +
        @($drivers | ForEach-Object { 'driver|' + $_.Name + '|' + $_.Environment + '|' + $_.Signature }) +
        @($packages | ForEach-Object { 'package|' + $_.Name + '|' + $_.Sha256 }) +
        @($files | ForEach-Object { 'file|' + $_.Path + '|' + $_.Sha256 }) +
        @($plan.Retained | ForEach-Object { 'retained|' + $_ }) + @($unresolved | ForEach-Object { 'unresolved|' + $_ })
    $plan.Fingerprint = Get-MinetraHash ($canonical -join "`n")
    @{ Plan = $plan; Keep = $keep; Regs = $regs; Packages = $packages }
}

function Invoke-MinetraSelectivePlan($Request) { (Get-MinetraSelectiveRemovalPlan $Request $Request.QueueIds 'ComponentNotAllowed').Plan }

function Invoke-MinetraRemoveSelected($Request) {
    $r = $Request.Request
    $script:MinetraStep = 'Configuration'
    Assert-MinetraConfiguration $Request
    $script:MinetraStep = 'Removal'
    $data = Get-MinetraSelectiveRemovalPlan $Request $r.QueueIds 'RemovalNotApproved'
    $plan = $data.Plan
    if (-not $r.PlanFingerprint -or $plan.Fingerprint -ne $r.PlanFingerprint) { Stop-MinetraOperation 'RemovalNotApproved' 'Removal' }
    $details = @{}
    foreach ($q in $plan.Queues) {
        $jobs = @(Get-PrintJob -PrinterName $q.Name -ErrorAction SilentlyContinue).Count
        if ($jobs) { $details[$q.QueueId] = "Coda non rimossa: lavori di stampa in sospeso ($jobs)." }
        else { try { Remove-Printer -Name $q.Name -ErrorAction Stop } catch { $details[$q.QueueId] = 'Windows non ha rimosso la coda.' } }
    }
    $printers = @(Get-Printer)
    foreach ($p in $plan.Ports) { if (-not @($printers | Where-Object { $_.PortName -eq $p.Name })) { Remove-PrinterPort -Name $p.Name -ErrorAction SilentlyContinue } }
    $infs = @($data.Packages | ForEach-Object { $_.Inf })
    $regs = @($data.Regs | Where-Object { $n = $_.Name; -not @($printers | Where-Object { $_.DriverName -eq $n }) })
    for ($i = 0; $i -lt $regs.Count; $i++) {
        $g = $regs[$i]
        $last = -not @($regs | Select-Object -Skip ($i + 1) | Where-Object { $_.InfPath -eq $g.InfPath })
        Remove-PrinterDriver -Name $g.Name -PrinterEnvironment $g.PrinterEnvironment -RemoveFromDriverStore:($last -and $infs -contains $g.InfPath) -ErrorAction SilentlyContinue
    }
    $free = @(Get-MinetraDriverFiles $data.Regs @(Get-PrinterDriver) | ForEach-Object { $_.Path })
    $files = Remove-MinetraDriverFiles @($plan.Files | Where-Object { $free -contains $_.Path }) ([bool]$r.AllowSpoolerRestart)

    $printers = @(Get-Printer); $ports = @(Get-PrinterPort); $drivers = @(Get-PrinterDriver); $store = @(Get-MinetraDriverPackages)
    $removed = @($plan.Drivers | ForEach-Object { $_.Name })
    $results = foreach ($q in $plan.Queues) {
        $residuals = @(); $retained = @($data.Keep | Where-Object { $_.For -eq $q.PortName -or $_.For -eq $q.DriverName } | ForEach-Object { $_.Text })
        $others = @($printers | Where-Object { $_.Name -ne $q.Name })
        $present = [bool]@($printers | Where-Object { $_.Name -eq $q.Name })
        if ($present) { $residuals += "Coda $($q.Name)" }
        foreach ($p in @($plan.Ports | Where-Object { $_.Name -eq $q.PortName -and $ports.Name -contains $_.Name })) {
            $users = @($others | Where-Object { $_.PortName -eq $p.Name } | ForEach-Object { $_.Name })
            if ($users) { $retained += "Porta $($p.Name), ora usata anche da: " + ($users -join ', ') } else { $residuals += "Porta $($p.Name)" }
        }
        foreach ($d in @($plan.Drivers | Where-Object { $_.Name -eq $q.DriverName })) {
            if (-not @($drivers | Where-Object { $_.Name -eq $d.Name -and $_.PrinterEnvironment -eq $d.Environment })) { continue }
            $users = @($others | Where-Object { $_.DriverName -eq $d.Name } | ForEach-Object { $_.Name })
            if ($users) { $retained += "Driver $($d.Name), ora usato anche da: " + ($users -join ', ') } else { $residuals += "Driver $($d.Name) ($($d.Environment))" }
        }
        if ($removed -contains $q.DriverName) {
            $residuals += @($data.Packages | Where-Object { $_.For -eq $q.DriverName -and $store.Name -contains $_.Name } | ForEach-Object { "Pacchetto $($_.Name) nel Driver Store" })
            if ($files.Remaining) { $residuals += "File del driver nella cartella di spool: $($files.Remaining)" }
        }
        $outcome = 'Rimossa completamente'
        if ($present) { $outcome = 'Non rimossa' } elseif ($residuals) { $outcome = 'Rimossa parzialmente' }
        $detail = [string]$details[$q.QueueId]
        if (-not $detail -and $residuals) { $detail = 'Alcuni elementi dedicati sono ancora presenti.' }
        if ($files.RestartRequired -and $removed -contains $q.DriverName) { $detail = ($detail + ' Riavvia Windows per completare la rimozione dei file del driver.').Trim() }
        @{ QueueId = $q.QueueId; Name = $q.Name; Outcome = $outcome; Residuals = $residuals; Retained = $retained; Details = $detail }
    }
    @{ Ok = $true; Code = $null; Step = 'Removal'; SelectiveRemoval = @($results) }
}

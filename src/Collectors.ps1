# Inventory collectors of the IxvaNo RMM agent (Windows PowerShell 5.1).
# Run by PowerShellCollectorRunner as: Collectors.ps1 -Section NAME
# Writes one JSON object {"partial": bool, "data": {...}}: technical facts only, bounded as inventory-contract.json says.
# A query that fails leaves its fields null or empty and sets partial; the section itself still succeeds.
param([string]$Section)

$ErrorActionPreference = 'Stop'
$script:partial = $false

function Query([scriptblock]$Block) {
    try { & $Block } catch { $script:partial = $true }
}

function Text($Value, [int]$Max) {
    if ($null -eq $Value) { return $null }
    $value = ([string]$Value).Trim()
    if ($value.Length -gt $Max) { $value = $value.Substring(0, $Max) }
    return $value
}

function Stamp($Value) {
    if ($null -eq $Value -or $Value -isnot [datetime]) { return $null }
    return $Value.ToUniversalTime().ToString('o')
}

function Number($Value) {
    if ($null -eq $Value) { return $null }
    return [long]$Value
}

function Get-SystemSection {
    $system = Query { Get-CimInstance Win32_ComputerSystem }
    $bios = Query { Get-CimInstance Win32_BIOS }
    $board = Query { Get-CimInstance Win32_BaseBoard }
    $os = Query { Get-CimInstance Win32_OperatingSystem }
    $activation = Query {
        $license = Get-CimInstance SoftwareLicensingProduct -Filter "PartialProductKey IS NOT NULL AND ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f'" | Select-Object -First 1
        if ($null -eq $license) { 'unknown' } elseif ($license.LicenseStatus -eq 1) { 'licensed' } else { 'not_licensed' }
    }
    @{
        device = [ordered]@{
            hostname = Text ([Environment]::MachineName) 64
            manufacturer = Text $system.Manufacturer 128
            model = Text $system.Model 128
            serial_number = Text $bios.SerialNumber 128
            domain_joined = $system.PartOfDomain
        }
        firmware = [ordered]@{
            vendor = Text $bios.Manufacturer 128
            version = Text $bios.SMBIOSBIOSVersion 128
            release_date = Stamp $bios.ReleaseDate
            motherboard = [ordered]@{ manufacturer = Text $board.Manufacturer 128; product = Text $board.Product 128 }
        }
        os = [ordered]@{
            name = Text $os.Caption 128
            version = Text $os.Version 64
            build = Text $os.BuildNumber 64
            architecture = Text $os.OSArchitecture 64
            install_date = Stamp $os.InstallDate
            last_boot = Stamp $os.LastBootUpTime
            activation_status = $activation
        }
    }
}

function Get-ComputeSection {
    $cpu = @(Query { Get-CimInstance Win32_Processor } | Select-Object -First 8 | ForEach-Object {
        [ordered]@{ name = Text $_.Name 128; cores = Number $_.NumberOfCores; logical_processors = Number $_.NumberOfLogicalProcessors; max_clock_mhz = Number $_.MaxClockSpeed }
    })
    $modules = @(Query { Get-CimInstance Win32_PhysicalMemory } | Select-Object -First 32 | ForEach-Object {
        [ordered]@{ capacity_bytes = Number $_.Capacity; speed_mhz = Number $_.Speed; manufacturer = Text $_.Manufacturer 128 }
    })
    $system = Query { Get-CimInstance Win32_ComputerSystem }
    @{ cpu = $cpu; memory = [ordered]@{ total_bytes = Number $system.TotalPhysicalMemory; modules = $modules } }
}

function Get-DisplaySection {
    $gpu = @(Query { Get-CimInstance Win32_VideoController } | Select-Object -First 8 | ForEach-Object {
        [ordered]@{ name = Text $_.Name 128; driver_version = Text $_.DriverVersion 64; memory_bytes = Number $_.AdapterRAM }
    })
    $monitors = @(Query { Get-CimInstance Win32_DesktopMonitor } | Select-Object -First 8 | ForEach-Object {
        [ordered]@{ name = Text $_.Name 128; screen_width = Number $_.ScreenWidth; screen_height = Number $_.ScreenHeight }
    })
    @{ gpu = $gpu; monitors = $monitors }
}

function Get-StorageSection {
    $disks = @(Query { Get-CimInstance Win32_DiskDrive } | Select-Object -First 16 | ForEach-Object {
        [ordered]@{ model = Text $_.Model 128; size_bytes = Number $_.Size; media_type = Text $_.MediaType 64; interface_type = Text $_.InterfaceType 64 }
    })
    $volumes = @(Query { Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' } | Select-Object -First 26 | ForEach-Object {
        [ordered]@{ drive = Text $_.DeviceID 8; file_system = Text $_.FileSystem 16; size_bytes = Number $_.Size; free_bytes = Number $_.FreeSpace }
    })
    @{ disks = $disks; volumes = $volumes }
}

function Get-SecuritySection {
    $tpm = Query { Get-CimInstance -Namespace root/cimv2/Security/MicrosoftTpm -ClassName Win32_Tpm }
    $bitlocker = @(Query { Get-CimInstance -Namespace root/cimv2/Security/MicrosoftVolumeEncryption -ClassName Win32_EncryptableVolume } | Select-Object -First 26 | ForEach-Object {
        [ordered]@{ drive = Text $_.DriveLetter 8; protection_status = @('off', 'on', 'unknown')[[int]$_.ProtectionStatus] }
    })
    $defender = Query { Get-CimInstance -Namespace root/Microsoft/Windows/Defender -ClassName MSFT_MpComputerStatus }
    $firewall = @{}
    Query { Get-CimInstance -Namespace root/StandardCimv2 -ClassName MSFT_NetFirewallProfile } | ForEach-Object { $firewall[([string]$_.Name).ToLowerInvariant()] = ($_.Enabled -eq 1) }
    $hotfix = Query { Get-HotFix | Where-Object { $_.InstalledOn } | Sort-Object InstalledOn -Descending | Select-Object -First 1 }
    $antivirus = @(Query { Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct } | Select-Object -First 8 | ForEach-Object {
        [ordered]@{ name = Text $_.displayName 128; product_state = Number $_.productState }
    })
    @{
        security = [ordered]@{
            tpm = [ordered]@{ present = ($null -ne $tpm); enabled = $tpm.IsEnabled_InitialValue; version = Text $tpm.SpecVersion 64 }
            bitlocker = $bitlocker
            defender = [ordered]@{ antivirus_enabled = $defender.AntivirusEnabled; real_time_protection = $defender.RealTimeProtectionEnabled; signature_updated = Stamp $defender.AntivirusSignatureLastUpdated }
            firewall = [ordered]@{ domain = $firewall['domain']; private = $firewall['private']; public = $firewall['public'] }
            windows_update = [ordered]@{ last_hotfix = Text $hotfix.HotFixID 64; last_hotfix_installed_on = Stamp $hotfix.InstalledOn }
            antivirus = $antivirus
        }
    }
}

function Get-NetworkSection {
    $adapters = @(Query { Get-CimInstance Win32_NetworkAdapterConfiguration -Filter 'IPEnabled=True' } | Select-Object -First 16 | ForEach-Object {
        [ordered]@{
            name = Text $_.Description 128
            mac_address = Text $_.MACAddress 17
            dhcp_enabled = $_.DHCPEnabled
            ip_addresses = @($_.IPAddress | Select-Object -First 8 | ForEach-Object { Text $_ 45 })
            gateways = @($_.DefaultIPGateway | Select-Object -First 4 | ForEach-Object { Text $_ 45 })
        }
    })
    @{ network = [ordered]@{ adapters = $adapters } }
}

function Get-UsersSection {
    $local = @(Query { Get-CimInstance Win32_UserAccount -Filter 'LocalAccount=True' } | Select-Object -First 64 | ForEach-Object {
        [ordered]@{ name = Text $_.Name 64; enabled = -not $_.Disabled }
    })
    $session = Query { (Get-CimInstance Win32_ComputerSystem).UserName }
    @{ users = [ordered]@{ local = $local; active_session = Text $session 128 } }
}

function Get-SoftwareSection {
    $keys = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
    $software = @(Query { Get-ItemProperty -Path $keys -ErrorAction SilentlyContinue } | Where-Object { $_.DisplayName -and -not $_.SystemComponent } |
        Sort-Object DisplayName -Unique | Select-Object -First 400 | ForEach-Object {
            [ordered]@{ name = Text $_.DisplayName 128; version = Text $_.DisplayVersion 48; publisher = Text $_.Publisher 96 }
        })
    @{ software = $software }
}

function Get-ServicesSection {
    $services = @(Query { Get-CimInstance Win32_Service } | Select-Object -First 300 | ForEach-Object {
        [ordered]@{ name = Text $_.Name 96; display_name = Text $_.DisplayName 128; state = Text $_.State 16; start_mode = Text $_.StartMode 16 }
    })
    @{ services = $services }
}

function Get-PrintersSection {
    $printers = @(Query { Get-CimInstance Win32_Printer } | Select-Object -First 32 | ForEach-Object {
        [ordered]@{ name = Text $_.Name 128; driver = Text $_.DriverName 128; port = Text $_.PortName 64; default = $_.Default; network = $_.Network }
    })
    @{ printers = $printers }
}

function Get-RustDeskSection {
    $executable = Join-Path $env:ProgramFiles 'RustDesk\rustdesk.exe'
    if (-not (Test-Path -LiteralPath $executable)) {
        return @{ rustdesk = [ordered]@{ anydesk_id_start = $null; installed_version = $null; reason = 'not_installed' } }
    }
    $version = Query { (Get-Item -LiteralPath $executable).VersionInfo.ProductVersion }
    $id = Query { [string](& $executable --get-id | Out-String).Trim() }
    $reason = if ($id) { 'installed' } else { 'id_unavailable' }
    @{ rustdesk = [ordered]@{ anydesk_id_start = $(if ($id) { Text $id 3 } else { $null }); installed_version = Text $version 64; reason = $reason } }
}

$data = switch ($Section) {
    'System' { Get-SystemSection }
    'Compute' { Get-ComputeSection }
    'Display' { Get-DisplaySection }
    'Storage' { Get-StorageSection }
    'Security' { Get-SecuritySection }
    'Network' { Get-NetworkSection }
    'Users' { Get-UsersSection }
    'Software' { Get-SoftwareSection }
    'Services' { Get-ServicesSection }
    'Printers' { Get-PrintersSection }
    'RustDesk' { Get-RustDeskSection }
    default { exit 2 }
}

[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
[Console]::Out.Write((ConvertTo-Json -InputObject ([ordered]@{ partial = $script:partial; data = $data }) -Depth 8 -Compress))
exit 0

# Removes Torterel VPN: takes back what the setup wizard (EvsaFen) and the Windows engine set up.
# Started elevated by CymetorUninstaller.exe, which passes its own process id so that the folder it runs from is removed after it exits.
param([int]$UninstallerProcessId = 0)

$ErrorActionPreference = 'Continue'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
$uninstallKey = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\CaldeFen'
$programFiles = if ($env:ProgramW6432) { $env:ProgramW6432 } else { $env:ProgramFiles }
$dataRoot = Join-Path $env:ProgramData 'Torterel VPN'
$failures = @()

# Every installation folder the wizard registered, the current one included.
$installations = @()
if (Test-Path $uninstallKey) {
    $current = (Get-ItemProperty -Path $uninstallKey -ErrorAction SilentlyContinue).InstallLocation
    if ($current) { $installations += $current }
    Get-ChildItem -Path "$uninstallKey\Installations" -ErrorAction SilentlyContinue | ForEach-Object {
        $location = (Get-ItemProperty -Path $_.PSPath).InstallLocation
        if ($location) { $installations += $location }
    }
}
# The installation the uninstaller runs from, when it is one.
$uninstallerRoot = $null
if ($UninstallerProcessId -gt 0) {
    $uninstallerPath = (Get-Process -Id $UninstallerProcessId -ErrorAction SilentlyContinue).Path
    if ($uninstallerPath -and (Test-Path (Join-Path (Split-Path $uninstallerPath -Parent) 'CaldeFen.exe'))) {
        $uninstallerRoot = Split-Path $uninstallerPath -Parent
        $installations += $uninstallerRoot
    }
}
$installations = @($installations | ForEach-Object { $_.TrimEnd('\') } | Sort-Object -Unique)

# Stop the app and the service routing: its PowerShell supervisor, then sing-box beside CaldeFen.exe.
Get-Process -Name 'CaldeFen', 'MiroTia.App' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue
Get-CimInstance Win32_Process -Filter "Name = 'powershell.exe' OR Name = 'pwsh.exe'" -ErrorAction SilentlyContinue |
    Where-Object { $_.CommandLine -like '*service-routing*' -and $_.ProcessId -ne $PID } |
    ForEach-Object { Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }
Get-Process -Name 'sing-box' -ErrorAction SilentlyContinue |
    Where-Object { $path = $_.Path; $installations | Where-Object { $path -like "$_\*" } } |
    Stop-Process -Force -ErrorAction SilentlyContinue

# The engine's AmneziaWG tunnel service "AmneziaWGTunnel$TorterelVPN".
$amneziaWg = Join-Path $programFiles 'Torterel VPN\AmneziaWG'
if (Get-Service -Name 'AmneziaWGTunnel$TorterelVPN' -ErrorAction SilentlyContinue) {
    $amneziaWgExe = Join-Path $amneziaWg 'amneziawg.exe'
    if (Test-Path $amneziaWgExe) {
        & $amneziaWgExe /uninstalltunnelservice TorterelVPN | Out-Null
    }
    for ($attempt = 0; $attempt -lt 20 -and (Get-Service -Name 'AmneziaWGTunnel$TorterelVPN' -ErrorAction SilentlyContinue); $attempt++) {
        Start-Sleep -Milliseconds 500
    }
    if (Get-Service -Name 'AmneziaWGTunnel$TorterelVPN' -ErrorAction SilentlyContinue) {
        Stop-Service -Name 'AmneziaWGTunnel$TorterelVPN' -Force -ErrorAction SilentlyContinue
        & sc.exe delete 'AmneziaWGTunnel$TorterelVPN' | Out-Null
    }
}

# What the service routing left: its NRPT rules (the "CymetorServices" adapter goes with sing-box).
Get-DnsClientNrptRule -ErrorAction SilentlyContinue | Where-Object Comment -eq 'TorterelVPN' | Remove-DnsClientNrptRule -Force -ErrorAction SilentlyContinue

# CaldeFen.exe --cymetor-uninstall-cleanup (App.xaml.cs) clears the app's secure storage and preferences and deletes
# its app-data folder (FileSystem.AppDataDirectory: the settings database, the journal, the last crash report).
$app = $installations | ForEach-Object { Join-Path $_ 'CaldeFen.exe' } | Where-Object { Test-Path $_ } | Select-Object -First 1
if ($app) {
    $cleanup = Start-Process -FilePath $app -ArgumentList '--cymetor-uninstall-cleanup' -PassThru -WindowStyle Hidden
    if (-not $cleanup.WaitForExit(30000)) {
        Stop-Process -Id $cleanup.Id -Force -ErrorAction SilentlyContinue
    }
}

# Tunnel configuration, service-routing files, installation folders, the AmneziaWG runtime, shortcuts.
$folders = @($dataRoot) + $installations + @($amneziaWg, (Join-Path ([Environment]::GetFolderPath('StartMenu')) 'Programs\Torterel VPN'))
foreach ($folder in $folders) {
    if (-not (Test-Path -LiteralPath $folder)) { continue }
    if ($uninstallerRoot -and $folder -eq $uninstallerRoot) {
        # The running uninstaller locks its own folder: remove it (and an emptied "Torterel VPN" parent) once the uninstaller has exited.
        $quoted = $folder.Replace("'", "''")
        Start-Process -FilePath 'powershell.exe' -WindowStyle Hidden -ArgumentList '-NoProfile', '-Command',
            ("Wait-Process -Id $UninstallerProcessId -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '$quoted' -Recurse -Force; " +
             "`$parent = Split-Path -LiteralPath '$quoted' -Parent; if ((Split-Path `$parent -Leaf) -eq 'Torterel VPN' -and -not (Get-ChildItem -LiteralPath `$parent -Force)) { Remove-Item -LiteralPath `$parent -Force }")
        continue
    }
    Remove-Item -LiteralPath $folder -Recurse -Force -ErrorAction SilentlyContinue
    if (Test-Path -LiteralPath $folder) { $failures += $folder }
}
$desktopShortcut = Join-Path ([Environment]::GetFolderPath('DesktopDirectory')) 'Torterel VPN.lnk'
Remove-Item -LiteralPath $desktopShortcut -Force -ErrorAction SilentlyContinue
foreach ($parent in @((Join-Path $programFiles 'Torterel VPN')) + @($installations | ForEach-Object { Split-Path $_ -Parent } | Where-Object { (Split-Path $_ -Leaf) -eq 'Torterel VPN' })) {
    if ((Test-Path -LiteralPath $parent) -and -not (Get-ChildItem -LiteralPath $parent -Force)) {
        Remove-Item -LiteralPath $parent -Force -ErrorAction SilentlyContinue
    }
}

if ($failures.Count -gt 0) {
    [Console]::Error.WriteLine('Не удалось удалить папки: ' + ($failures -join '; ') + '. Закройте Torterel VPN и повторите удаление.')
    exit 1
}
Remove-Item -Path $uninstallKey -Recurse -Force -ErrorAction SilentlyContinue
exit 0

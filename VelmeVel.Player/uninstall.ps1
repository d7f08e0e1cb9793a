# Removes what the installer added for this user: the Player shortcuts, the Run and Uninstall
# registry values, the install folder and the recovery folders beside it. The player's settings and
# data stay unless -RemoveData is given. -VerifyOnly checks both the keep and the remove paths on a
# scratch copy, without touching the installation, and exits 0 only when both hold.
param([switch]$RemoveData, [switch]$VerifyOnly)
$ErrorActionPreference = 'Stop'

function Remove-Player([string]$InstallDir, [string]$DataDir, [string[]]$ShortcutDirs, [string]$RegistryRoot, [bool]$RemoveData) {
    foreach ($dir in $ShortcutDirs | Where-Object { $_ }) {
        foreach ($name in 'VelmeVel Player.lnk', 'VelmeVel Screen setup.lnk') { Remove-Item -LiteralPath (Join-Path $dir $name) -Force -ErrorAction SilentlyContinue }
    }
    if ($RegistryRoot -and (Test-Path $RegistryRoot)) {
        Remove-ItemProperty -Path "$RegistryRoot\Microsoft\Windows\CurrentVersion\Run" -Name 'VelmeVelPlayer' -ErrorAction SilentlyContinue
        Remove-Item -Path "$RegistryRoot\Microsoft\Windows\CurrentVersion\Uninstall\VelmeVelPlayer" -Recurse -ErrorAction SilentlyContinue
    }
    $parent = Split-Path $InstallDir -Parent
    $leaf = Split-Path $InstallDir -Leaf
    foreach ($recovery in Get-ChildItem -LiteralPath $parent -Directory | Where-Object { $_.Name -like "$leaf.previous-*" -or $_.Name -like "$leaf.failed-*" -or $_.Name -like "$leaf.setup-*" }) {
        Remove-Item -LiteralPath $recovery.FullName -Recurse -Force
    }
    if (Test-Path -LiteralPath $InstallDir) { Remove-Item -LiteralPath $InstallDir -Recurse -Force }
    if ($RemoveData -and (Test-Path -LiteralPath $DataDir)) { Remove-Item -LiteralPath $DataDir -Recurse -Force }
}

if ($VerifyOnly) {
    $scratch = Join-Path ([IO.Path]::GetTempPath()) ("VelmeVel-uninstall-" + [guid]::NewGuid().ToString('N'))
    $ok = $true
    try {
        foreach ($keep in $false, $true) {
            $install = Join-Path $scratch 'Programs/VelmeVelPlayer'; $data = Join-Path $scratch 'Data/VelmeVel/Player'; $links = Join-Path $scratch 'Shortcuts'
            foreach ($dir in $install, "$install.previous-1", "$install.failed-1", $data, $links) { New-Item -ItemType Directory -Force -Path $dir | Out-Null }
            Copy-Item -LiteralPath $PSCommandPath -Destination $install
            Set-Content -LiteralPath (Join-Path $data 'state.bin') -Value 'saved'
            Set-Content -LiteralPath (Join-Path $links 'VelmeVel Player.lnk') -Value 'link'
            Set-Content -LiteralPath (Join-Path $links 'Other.lnk') -Value 'link'
            Remove-Player $install $data @($links) $null $keep
            $removed = -not (Test-Path $install) -and -not (Test-Path "$install.previous-1") -and -not (Test-Path "$install.failed-1") -and -not (Test-Path (Join-Path $links 'VelmeVel Player.lnk')) -and (Test-Path (Join-Path $links 'Other.lnk'))
            $dataHeld = Test-Path (Join-Path $data 'state.bin')
            if (-not $removed -or $dataHeld -eq $keep) { $ok = $false; Write-Output "FAIL remove data: $keep" } else { Write-Output "PASS remove data: $keep" }
        }
    }
    finally { Remove-Item -LiteralPath $scratch -Recurse -Force -ErrorAction SilentlyContinue }
    if ($ok) { exit 0 } else { exit 1 }
}

$local = [Environment]::GetFolderPath('LocalApplicationData')
Remove-Player $PSScriptRoot (Join-Path $local 'VelmeVel/Player') @([Environment]::GetFolderPath('Programs'), [Environment]::GetFolderPath('DesktopDirectory')) 'HKCU:\Software' $RemoveData.IsPresent

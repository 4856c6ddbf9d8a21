# Stand-in for PasAR's own Windows install script (PasAR, the program installed, is not part of this
# repository): it copies the package's PasAR-Windows folder into the installation root. Shortcuts and
# the QR panel are PasAR's own, so -NoShortcuts and -NoLaunch are accepted and do nothing more here.
param(
    [string]$InstallationRoot = (Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'PasAR'),
    [switch]$NoShortcuts,
    [switch]$NoLaunch
)
$ErrorActionPreference = 'Stop'
New-Item -ItemType Directory -Force -Path $InstallationRoot | Out-Null
Copy-Item -Path (Join-Path (Split-Path (Split-Path $PSScriptRoot)) '*') -Destination $InstallationRoot -Recurse -Force

# Publishes the service and registers it as the Windows service GuardianService (run as Administrator).
$ErrorActionPreference = 'Stop'
$root = Split-Path -Parent $PSScriptRoot
$out = Join-Path $env:ProgramFiles 'Guardian\Service'
dotnet publish (Join-Path $root 'Guardian.Service\Guardian.Service.csproj') -c Release -o $out
sc.exe create GuardianService binPath= "`"$out\Guardian.Service.exe`"" start= auto
sc.exe start GuardianService

# RaporViewer guncelleme betigi. UpdateService paketi indirip bu betigi baslatir ve kendini durdurur;
# betik servis durana kadar bekler, paketi kurulum klasorune acar, servisi yeniden baslatir ve
# indirilen paketi siler.
param(
    [Parameter(Mandatory = $true)][string]$ZipPath,
    [Parameter(Mandatory = $true)][string]$InstallDir,
    [Parameter(Mandatory = $true)][string]$ServiceName
)
$ErrorActionPreference = 'Stop'

$service = Get-Service -Name $ServiceName -ErrorAction SilentlyContinue
if ($service) { $service.WaitForStatus('Stopped', [TimeSpan]::FromMinutes(2)) }

Expand-Archive -Path $ZipPath -DestinationPath $InstallDir -Force

if ($service) { Start-Service -Name $ServiceName }
Remove-Item -Path $ZipPath -Force

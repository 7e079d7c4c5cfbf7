# Removes what the install manifest lists, then the manifest itself.
param([Parameter(Mandatory = $true)][string]$GamePath)
$ErrorActionPreference = 'Stop'
$manifestPath = Join-Path $GamePath 'BepInEx/RALNONO-Dynamic-English.install.json'
if (-not (Test-Path -LiteralPath $manifestPath)) {
    Write-Output 'Nothing to uninstall.'
    exit 0
}
$manifest = Get-Content -Raw -LiteralPath $manifestPath | ConvertFrom-Json
foreach ($relative in $manifest.files) {
    $target = Join-Path $GamePath $relative
    if (Test-Path -LiteralPath $target) { Remove-Item -LiteralPath $target -Force }
}
Remove-Item -LiteralPath $manifestPath -Force
Write-Output "Removed $(@($manifest.files).Count) files of v$($manifest.version)."

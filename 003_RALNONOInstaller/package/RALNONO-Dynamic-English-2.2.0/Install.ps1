# Installs the package into a game folder: copies the payload (the plug-in's game-folder layout),
# writes BepInEx/config/AutoTranslatorConfig.ini from the template (an existing one is kept unless
# -ReplaceExistingTranslator, but its Endpoint is set) and the install manifest listing what it wrote.
param(
    [Parameter(Mandatory = $true)][string]$GamePath,
    [ValidateSet('Offline', 'GoogleTranslateV2')][string]$NetworkProvider = 'Offline',
    [switch]$AcceptTextEgress,
    [switch]$ReplaceExistingTranslator
)
$ErrorActionPreference = 'Stop'
. (Join-Path $PSScriptRoot 'Configure.ps1') -GamePath $GamePath -NetworkProvider $NetworkProvider -AcceptTextEgress:$AcceptTextEgress -DefineOnly

$package = Get-Content -Raw (Join-Path $PSScriptRoot 'payload-manifest.json') | ConvertFrom-Json
$payload = Join-Path $PSScriptRoot $package.payload
$written = New-Object System.Collections.Generic.List[string]
foreach ($file in Get-ChildItem -Path $payload -Recurse -File) {
    $relative = $package.payload + '/' + $file.FullName.Substring($payload.Length + 1).Replace('\', '/')
    $target = Join-Path $GamePath $relative
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $target) | Out-Null
    Copy-Item -LiteralPath $file.FullName -Destination $target -Force
    $written.Add($relative)
}

$ini = Join-Path $GamePath 'BepInEx/config/AutoTranslatorConfig.ini'
if ($ReplaceExistingTranslator -or -not (Test-Path -LiteralPath $ini)) {
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $ini) | Out-Null
    Copy-Item -LiteralPath (Join-Path $PSScriptRoot 'config/AutoTranslatorConfig.ini.template') -Destination $ini -Force
    $written.Add('BepInEx/config/AutoTranslatorConfig.ini')
}
Set-TranslatorEndpoint $ini $Endpoint

$manifest = [ordered]@{ name = $package.name; version = $package.version; endpoint = $Endpoint; loaderMode = $package.loaderMode; files = $written.ToArray() }
$manifest | ConvertTo-Json | Set-Content -LiteralPath (Join-Path $GamePath 'BepInEx/RALNONO-Dynamic-English.install.json') -Encoding UTF8
Write-Output "Installed $($package.name) v$($package.version) ($($written.Count) files, endpoint $Endpoint)."

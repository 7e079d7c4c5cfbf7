# Sets the translation endpoint in BepInEx/config/AutoTranslatorConfig.ini and in the install
# manifest: Passthrough for Offline, GoogleTranslateV2 only with -AcceptTextEgress.
param(
    [Parameter(Mandatory = $true)][string]$GamePath,
    [ValidateSet('Offline', 'GoogleTranslateV2')][string]$NetworkProvider = 'Offline',
    [switch]$AcceptTextEgress,
    [switch]$DefineOnly
)
$ErrorActionPreference = 'Stop'
if ($NetworkProvider -eq 'GoogleTranslateV2' -and -not $AcceptTextEgress) {
    Write-Error 'Online GoogleTranslateV2 fallback requires -AcceptTextEgress.' -ErrorAction Continue
    exit 2
}
$Endpoint = if ($NetworkProvider -eq 'GoogleTranslateV2') { 'GoogleTranslateV2' } else { 'Passthrough' }

function Set-TranslatorEndpoint([string]$Ini, [string]$Value) {
    $text = Get-Content -Raw -LiteralPath $Ini
    if ($text -match '(?m)^Endpoint=') { $text = $text -replace '(?m)^Endpoint=.*?(\r?)$', "Endpoint=$Value`$1" }
    else { $text = "[Service]`nEndpoint=$Value`n" + $text }
    Set-Content -LiteralPath $Ini -Value $text -NoNewline -Encoding UTF8
}

if ($DefineOnly) { return }
$ini = Join-Path $GamePath 'BepInEx/config/AutoTranslatorConfig.ini'
if (Test-Path -LiteralPath $ini) { Set-TranslatorEndpoint $ini $Endpoint }
$manifestPath = Join-Path $GamePath 'BepInEx/RALNONO-Dynamic-English.install.json'
if (Test-Path -LiteralPath $manifestPath) {
    $manifest = Get-Content -Raw -LiteralPath $manifestPath | ConvertFrom-Json
    $manifest.endpoint = $Endpoint
    $manifest | ConvertTo-Json | Set-Content -LiteralPath $manifestPath -Encoding UTF8
}
Write-Output "Translation endpoint set to $Endpoint."

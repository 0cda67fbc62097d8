# Dot-sourced by backup-db.ps1. Reads the connection settings that the console saves beside
# this script (db-config.ini, one "key=value" per line) into $DbHost, $DbPort, $DbName, $DbUser
# and $DbPassword.
$DbConfigFile = Join-Path $PSScriptRoot 'db-config.ini'
if (-not (Test-Path -LiteralPath $DbConfigFile))
{
    throw "找不到配置文件 $DbConfigFile，请先在窗口中保存配置"
}
$DbSettings = @{}
foreach ($line in Get-Content -LiteralPath $DbConfigFile -Encoding UTF8)
{
    $eq = $line.IndexOf('=')
    # The value is not trimmed, so spaces that belong to the password stay.
    if ($eq -gt 0) { $DbSettings[$line.Substring(0, $eq).Trim()] = $line.Substring($eq + 1) }
}
$DbHost = $DbSettings['Host']
$DbPort = $DbSettings['Port']
$DbName = $DbSettings['Database']
$DbUser = $DbSettings['User']
$DbPassword = $DbSettings['Password']

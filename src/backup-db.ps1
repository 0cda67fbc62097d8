# Dumps the configured MySQL database with mysqldump, gzipped on the fly, into
# <BackupDir>\mes_cloud_<yyyyMMdd_HHmmss>.sql.gz. Started by the console as
#   backup-db.ps1 -BackupDir <dir> -KeepDaysParam <0 or 7>
# With KeepDaysParam above 0, mes_cloud_*.sql.gz files older than that many days are removed
# after a successful backup. Exits 0 on success, 1 on failure.
param(
    [Parameter(Mandatory = $true)][string]$BackupDir,
    [int]$KeepDaysParam = 0
)

$ErrorActionPreference = 'Stop'
# The console decodes this script's output as UTF-8.
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)

$tmp = $null
$proc = $null
try
{
    . (Join-Path $PSScriptRoot 'db-config.ps1')

    # mysqldump beside this script comes first, then the one on PATH.
    $dump = $null
    foreach ($name in @('mysqldump.exe', 'mysqldump'))
    {
        $candidate = Join-Path $PSScriptRoot $name
        if (Test-Path -LiteralPath $candidate -PathType Leaf) { $dump = $candidate; break }
    }
    if (-not $dump)
    {
        $cmd = Get-Command mysqldump -CommandType Application -ErrorAction SilentlyContinue | Select-Object -First 1
        if (-not $cmd) { throw '找不到 mysqldump，请把 mysqldump.exe 放在本工具旁边，或加入 PATH' }
        $dump = $cmd.Path
    }
    Write-Output "使用 mysqldump：$dump"

    $final = Join-Path $BackupDir ('mes_cloud_' + (Get-Date -Format 'yyyyMMdd_HHmmss') + '.sql.gz')
    $tmp = $final + '.tmp'
    Write-Output "正在导出数据库 $DbName（${DbHost}:${DbPort}），边导出边压缩到 $final"

    $psi = New-Object System.Diagnostics.ProcessStartInfo
    $psi.FileName = $dump
    $psi.Arguments = '"--host=' + $DbHost + '" "--port=' + $DbPort + '" "--user=' + $DbUser +
        '" --single-transaction --routines --default-character-set=utf8mb4 "' + $DbName + '"'
    $psi.UseShellExecute = $false
    $psi.RedirectStandardOutput = $true
    # The password goes through the environment, so it never shows on a command line.
    $psi.EnvironmentVariables['MYSQL_PWD'] = $DbPassword
    $proc = [System.Diagnostics.Process]::Start($psi)
    $file = [System.IO.File]::Create($tmp)
    try
    {
        $gzip = New-Object System.IO.Compression.GZipStream($file, [System.IO.Compression.CompressionMode]::Compress)
        $proc.StandardOutput.BaseStream.CopyTo($gzip)
        $gzip.Dispose()
    }
    finally
    {
        $file.Dispose()
    }
    $proc.WaitForExit()
    if ($proc.ExitCode -ne 0) { throw "mysqldump 退出码 $($proc.ExitCode)" }
    Move-Item -LiteralPath $tmp -Destination $final
    $tmp = $null
    $mb = [Math]::Round((Get-Item -LiteralPath $final).Length / 1MB, 1)
    Write-Output "备份完成：$final（$mb MB）"

    if ($KeepDaysParam -gt 0)
    {
        $limit = (Get-Date).AddDays(-$KeepDaysParam)
        foreach ($old in Get-ChildItem -LiteralPath $BackupDir -Filter 'mes_cloud_*.sql.gz' -File)
        {
            if ($old.LastWriteTime -lt $limit)
            {
                Remove-Item -LiteralPath $old.FullName -Force
                Write-Output "已删除超过 $KeepDaysParam 天的旧备份：$($old.Name)"
            }
        }
    }
    exit 0
}
catch
{
    if ($proc -and -not $proc.HasExited) { $proc.Kill() }
    if ($tmp -and (Test-Path -LiteralPath $tmp)) { Remove-Item -LiteralPath $tmp -Force }
    Write-Output "备份失败：$($_.Exception.Message)"
    exit 1
}

# Stand-in for the BrasaRix agent's install script: the stand-in server serves it and the setup's
# build embeds it as the offline bundle. It does what the setup checks afterwards: creates the
# agent's data folder, then registers and starts the BrasaRix-Inside service through sc.exe.
$ErrorActionPreference = 'Stop'
$root = Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'BrasaRix'
New-Item -ItemType Directory -Force -Path (Join-Path $root 'data') | Out-Null
$agent = Join-Path $root 'BrasaRix-Inside.exe'
# A reinstall finds the service already there, and maybe running.
$query = & sc.exe query BrasaRix-Inside | Out-String
if ($query -match 'FAILED 1060') {
    & sc.exe create BrasaRix-Inside binPath= "`"$agent`"" start= auto | Out-Null
    if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
}
if ($query -notmatch 'RUNNING') {
    & sc.exe start BrasaRix-Inside | Out-Null
    if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
}
exit 0

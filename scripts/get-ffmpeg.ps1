# Downloads an LGPL build of FFmpeg for Windows and puts ffmpeg.exe and ffprobe.exe in ffmpeg\ at the
# top of the repository; the next build copies them beside the program.
$ErrorActionPreference = 'Stop'
$url = 'https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-lgpl.zip'
$root = Split-Path $PSScriptRoot
$zip = Join-Path ([IO.Path]::GetTempPath()) 'ffmpeg-win64-lgpl.zip'
$unpacked = Join-Path ([IO.Path]::GetTempPath()) 'ffmpeg-win64-lgpl'
Invoke-WebRequest $url -OutFile $zip
Expand-Archive $zip $unpacked -Force
New-Item -ItemType Directory -Force (Join-Path $root 'ffmpeg') | Out-Null
foreach ($exe in 'ffmpeg.exe', 'ffprobe.exe') {
    Copy-Item (Get-ChildItem $unpacked -Recurse -Filter $exe | Select-Object -First 1).FullName (Join-Path $root 'ffmpeg')
}
Remove-Item $zip, $unpacked -Recurse -Force
Write-Host "ffmpeg.exe and ffprobe.exe are in $(Join-Path $root 'ffmpeg'); rebuild to copy them beside the program."

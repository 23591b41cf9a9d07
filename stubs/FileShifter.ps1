# Stand-in for FileShifter.ps1 of the FileShifter application, which is not in this repository:
# only the modes that FileShifterSetup.exe runs. install-quiet registers the right-click menus,
# uninstall-quiet removes them, and "uninstall-quiet purge" also removes the settings folder.
param([string]$Mode, [string]$Option)
$ErrorActionPreference = 'Stop'
$exe = Join-Path $PSScriptRoot 'FileShifter.exe'
# key under HKCU:\Software\Classes, menu text, the clicked path
$menus = @(
    @('AllFilesystemObjects\shell\FileShifter', 'FileShifter へ送る', '%1'),
    @('Directory\shell\FileShifterRegister', 'FileShifter に登録', '%1'),
    @('Directory\Background\shell\FileShifterRegister', 'FileShifter に登録', '%V')
)
try {
    switch ($Mode) {
        'install-quiet' {
            foreach ($m in $menus) {
                $key = 'HKCU:\Software\Classes\' + $m[0]
                New-Item -Path "$key\command" -Force | Out-Null
                Set-Item -Path $key -Value $m[1]
                Set-Item -Path "$key\command" -Value ('"' + $exe + '" "' + $m[2] + '"')
            }
        }
        'uninstall-quiet' {
            foreach ($m in $menus) {
                $key = 'HKCU:\Software\Classes\' + $m[0]
                if (Test-Path $key) { Remove-Item -Path $key -Recurse -Force }
            }
            $config = Join-Path $env:APPDATA 'FileShifter'
            if ($Option -eq 'purge' -and (Test-Path $config)) { Remove-Item -Path $config -Recurse -Force }
        }
        default { throw "unknown mode: $Mode" }
    }
    exit 0
} catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}

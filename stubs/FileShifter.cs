// Stand-in for FileShifter.exe, the FileShifter application, which is not in this repository.
// Like the real launcher, it runs FileShifter.ps1 from its own folder through PowerShell, hidden,
// with its own arguments (the Start-menu shortcut passes "manage").
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

internal static class Program {
    static int Main(string[] args) {
        string script = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                                     "FileShifter.ps1");
        string line = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File \""
                      + script + "\"";
        foreach (string a in args) line += " \"" + a + "\"";
        ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", line);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        using (Process p = Process.Start(psi)) {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}

/*
 * Installs and uninstalls FileShifter for the current user only, either from the SetupForm dialog
 * or from command-line switches parsed in Program.Main. Both routes call Installer.Install or
 * Installer.Uninstall and pass a log delegate: the form appends to its text box, and the
 * command-line route collects lines in a StringBuilder. Install extracts the embedded files and a
 * copy of the running setup executable into the target folder, and migrates any earlier FileDash
 * install. It then runs the bundled PowerShell script to register the right-click menu, optionally
 * adds Start menu shortcuts, and finally writes the per-user uninstall entry. That entry's
 * InstallLocation is what the form, Main and a later Uninstall read back to find the program, so
 * it is the shared state between runs. Uninstall reverses these steps and defers deleting its own
 * folder when the running executable sits inside it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

// FileShifter のセットアップ (インストーラー兼アンインストーラー)。
// 管理者権限は使わない。インストール先も今のユーザーの中だけなので、
// UAC の確認画面を出さずに済む。

internal static class AppInfo {
    public const string Name = "FileShifter";
    public const string Version = "1.0.0";
    public const string Publisher = "Example Software";
}

/// <summary>
/// Paths and registry locations shared by install, uninstall and the form; every property
/// recomputes its value on each read rather than caching it.
/// </summary>
internal static class Info {
    public static string DefaultDir {
        get {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Programs\\FileShifter");
        }
    }
    public static string StartMenuDir {
        get {
            return Path.Combine(Environment.GetFolderPath(
                          Environment.SpecialFolder.Programs), "FileShifter");
        }
    }
    public static string ConfigDir {
        get {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "FileShifter");
        }
    }
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FileShifter";

    // 前に入っていた場所。上書きするときに使う
    public static string InstalledDir {
        get { return ReadInstallLocation(UninstallKey); }
    }

    /// <summary>
    /// Returns null both when the key is absent and when InstallLocation is missing, empty or not a
    /// string, so callers only need a null check.
    /// </summary>
    public static string ReadInstallLocation(string key) {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) {
            if (k == null) return null;
            string v = k.GetValue("InstallLocation") as string;
            return string.IsNullOrEmpty(v) ? null : v;
        }
    }

    /// <summary>
    /// These names are looked up as manifest resource names in Install, so each must match an
    /// embedded resource exactly or installation stops with an exception.
    /// </summary>
    public static readonly string[] Files = {
        "FileShifter.exe", "FileShifter.ps1", "README.txt"
    };
}

// ---- 前のバージョン (FileDash) を自動で引き継ぐ ----
// 「登録したフォルダ」の設定と、前のメニューが残っていると、入れ直しても
// 2つ並んで見える。
internal static class Legacy {
    /// <summary>
    /// Uninstall key of the earlier FileDash name; its InstallLocation tells Migrate which old
    /// program folder to remove.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FileDash";

    static string AppData(string name) {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name);
    }
    static string LocalAppData(string name) {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);
    }

    /// <summary>
    /// Detects an earlier FileDash install and removes it. The settings file is copied over first,
    /// and only after that are the old menu keys, Start menu folder, program folder, config and
    /// local data folders, and the uninstall entry deleted.
    /// </summary>
    public static void Migrate(Action<string> log) {
        string oldDir = Info.ReadInstallLocation(UninstallKey);
        string oldConfig = AppData("FileDash");
        // Any one sign is enough: a recorded install location, the old config folder, or any one
        // of the old menu keys.
        bool found = oldDir != null || Directory.Exists(oldConfig);
        foreach (string key in MenuKeys) {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) {
                if (k != null) found = true;
            }
        }
        // Returns without logging anything when no trace exists, so ordinary installs show no
        // migration lines.
        if (!found) return;

        log("旧名 FileDash が見つかりました。FileShifter に引き継ぎます。");

        // Only folders.json is carried over; anything else in the old config folder is lost when
        // that folder is deleted below.
        string oldJson = Path.Combine(oldConfig, "folders.json");
        string newJson = Path.Combine(Info.ConfigDir, "folders.json");
        // 新しい設定が無いときだけ引き継ぐ (インストールし直しで上書きしない)。
        if (File.Exists(oldJson) && !File.Exists(newJson)) {
            Directory.CreateDirectory(Info.ConfigDir);
            File.Copy(oldJson, newJson);
            log("  登録フォルダの設定を引き継ぎました");
        }

        // Passing false makes DeleteSubKeyTree skip keys that are already gone instead of
        // throwing.
        foreach (string key in MenuKeys) {
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
        }
        log("  FileDash の右クリックメニューを削除しました");

        string oldMenu = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Programs), "FileDash");
        TryDelete(oldMenu, log);
        if (oldDir != null) TryDelete(oldDir, log);
        TryDelete(oldConfig, log);
        TryDelete(LocalAppData("FileDash"), log);
        // The uninstall entry is removed last, after the folders it pointed to have been handled.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        log("  FileDash を「アプリと機能」から削除しました");
    }

    /// <summary>
    /// Failures are logged and ignored, so a locked old folder never aborts the install that called
    /// Migrate.
    /// </summary>
    static void TryDelete(string dir, Action<string> log) {
        if (!Directory.Exists(dir)) return;
        try {
            Directory.Delete(dir, true);
            log("  削除: " + dir);
        } catch (Exception ex) {
            log("  削除できませんでした(無視): " + dir + " - " + ex.Message);
        }
    }

    static readonly string[] MenuKeys = {
        @"Software\Classes\AllFilesystemObjects\shell\FileDash",
        @"Software\Classes\Directory\shell\FileDashRegister",
        @"Software\Classes\Directory\Background\shell\FileDashRegister",
    };
}

internal static class Installer {
    /// <summary>
    /// Each step throws on failure, except the shortcuts and the removal of the previous folder. An
    /// exception before the registry block leaves files on disk but no uninstall entry.
    /// </summary>
    public static void Install(string dir, bool shortcuts, Action<string> log) {
        // Example: "  C:\Apps\FileShifter\ " is trimmed to "C:\Apps\FileShifter" and then made
        // absolute, which gives the form used for the comparisons below and for InstallLocation.
        dir = Path.GetFullPath(dir.Trim().TrimEnd('\\'));
        // Read before the uninstall entry is rewritten, so it still holds the previous location
        // for the cleanup at the end.
        string oldDir = Info.InstalledDir;

        log(AppInfo.Name + " " + AppInfo.Version + " をインストールします");
        log("インストール先: " + dir);

        Directory.CreateDirectory(dir);
        Assembly asm = Assembly.GetExecutingAssembly();
        foreach (string name in Info.Files) {
            // FileMode.Create overwrites files from an earlier install in the same folder.
            using (Stream src = asm.GetManifestResourceStream(name)) {
                if (src == null)
                    throw new Exception("内蔵リソースが見つかりません: " + name);
                string path = Path.Combine(dir, name);
                using (FileStream dst = new FileStream(path, FileMode.Create, FileAccess.Write)) {
                    src.CopyTo(dst);
                }
            }
            log("  展開: " + name);
        }

        // FileShifterSetup.exe 自身も入れる。インストール先から起動しているときはコピーしない。
        string self = Path.GetFullPath(Application.ExecutablePath);
        string selfDest = Path.Combine(dir, "FileShifterSetup.exe");
        // Case-insensitive because Windows paths are, so "c:\apps\..." and "C:\Apps\..." count as
        // the same file.
        if (!string.Equals(self, selfDest, StringComparison.OrdinalIgnoreCase)) {
            File.Copy(self, selfDest, true);
            log("  展開: FileShifterSetup.exe");
        }
        // 前の FileDash があれば先に引き継いでおかないと、並んで残る
        Legacy.Migrate(log);

        log("右クリックメニューを登録しています...");
        // Throws if PowerShell fails or times out, which stops the install before the shortcuts
        // and the uninstall entry are written.
        RunScript(dir, "install-quiet");
        log("  登録完了");

        // Shortcut errors are only logged. The uninstall shortcut points at the copied setup in
        // the install folder, not at the file the user launched.
        if (shortcuts) {
            try {
                Directory.CreateDirectory(Info.StartMenuDir);
                CreateShortcut(Path.Combine(Info.StartMenuDir, "FileShifter 登録フォルダの管理.lnk"),
                               Path.Combine(dir, "FileShifter.exe"), "manage",
                               AppInfo.Name + " の登録フォルダを管理します", dir);
                CreateShortcut(Path.Combine(Info.StartMenuDir, "FileShifter をアンインストール.lnk"),
                               selfDest, "/uninstall",
                               AppInfo.Name + " を削除します", dir);
                log("スタートメニューにショートカットを作成しました");
            } catch (Exception ex) {
                log("警告: スタートメニューのショートカットを作れませんでした(インストールは続けます): " + ex.Message);
            }
        }

        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Info.UninstallKey)) {
            k.SetValue("DisplayName", AppInfo.Name);
            k.SetValue("DisplayVersion", AppInfo.Version);
            k.SetValue("Publisher", AppInfo.Publisher);
            k.SetValue("InstallLocation", dir);
            k.SetValue("DisplayIcon", Path.Combine(dir, "FileShifter.exe"));
            // Quoting keeps a path with spaces as one argument. The quiet form adds /S, and
            // because it has no /PURGE, Main uninstalls silently and keeps the settings.
            k.SetValue("UninstallString", "\"" + selfDest + "\" /uninstall");
            k.SetValue("QuietUninstallString", "\"" + selfDest + "\" /uninstall /S");
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            // EstimatedSize is in kilobytes. For example, files totalling 350,000 bytes give
            // 350000 / 1024 = 341 after integer division.
            k.SetValue("EstimatedSize", (int)(DirSize(dir) / 1024), RegistryValueKind.DWord);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        log("「アプリと機能」に登録しました");

        // 前の場所が別のフォルダだった場合は消す (同じフォルダの上書きなら何もしない)
        if (oldDir != null && Directory.Exists(oldDir)) {
            // Both sides are normalised the same way, so "C:\Old\FileShifter\" and
            // "c:\old\fileshifter" compare equal and that folder is kept.
            if (!string.Equals(Path.GetFullPath(oldDir).TrimEnd('\\'), dir,
                               StringComparison.OrdinalIgnoreCase)) {
                try {
                    Directory.Delete(oldDir, true);
                    log("以前のインストール先を削除しました: " + oldDir);
                }
                catch (Exception ex) {
                    log("以前のインストール先の削除に失敗(無視): " + ex.Message);
                }
            }
        }

        log("完了しました。");
    }

    /// <summary>
    /// dir may be null when no install location is recorded; menu keys, config, Start menu and
    /// registry are still cleaned up in that case.
    /// </summary>
    public static void Uninstall(string dir, bool purgeConfig, Action<string> log) {
        // The script route is taken only when the folder is known and still holds the script. With
        // purge, the script gets "purge" as a second argument.
        if (dir != null && File.Exists(Path.Combine(dir, "FileShifter.ps1"))) {
            log("右クリックメニューを削除しています...");
            try {
                RunScript(dir, purgeConfig ? "uninstall-quiet purge" : "uninstall-quiet");
            } catch (Exception ex) {
                // スクリプトが動かなくても、メニューだけは消しておく
                log("  スクリプトの実行に失敗したので、直接削除します: " + ex.Message);
                RemoveMenuKeys();
            }
        } else {
            RemoveMenuKeys();
        }
        log("  削除完了");

        // The Exists check avoids an exception when the folder is already gone.
        if (purgeConfig && Directory.Exists(Info.ConfigDir)) {
            Directory.Delete(Info.ConfigDir, true);
            log("設定フォルダを削除しました");
        }
        string legacy = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "FileShifter");
        // This older install location (not Info.DefaultDir) is removed quietly even when the
        // recorded location was elsewhere, and a failure is ignored.
        if (Directory.Exists(legacy)) {
            try { Directory.Delete(legacy, true); } catch { }
        }

        // Removed whether or not shortcuts were ever created, because the folder only holds this
        // program's links.
        if (Directory.Exists(Info.StartMenuDir)) {
            Directory.Delete(Info.StartMenuDir, true);
            log("スタートメニューを削除しました");
        }

        // The false argument lets uninstall run again without failing on a missing key.
        Registry.CurrentUser.DeleteSubKeyTree(Info.UninstallKey, false);
        log("「アプリと機能」の登録を削除しました");

        if (dir != null && Directory.Exists(dir)) {
            // まだ動いている Setup.exe が自分のフォルダにいると、
            // 自分の exe をロックしているのでそのままでは消せない。
            // その場合は終了後に消してもらう。
            string selfExe = Path.GetFullPath(Application.ExecutablePath);
            // The trailing backslash prevents a false prefix match:
            // "C:\Apps\FileShifter2\setup.exe" is not treated as inside "C:\Apps\FileShifter".
            bool inside = selfExe.StartsWith(Path.GetFullPath(dir).TrimEnd('\\') + "\\",
                                             StringComparison.OrdinalIgnoreCase);
            // When the running executable is inside, no immediate attempt is made. A folder still
            // locked after every retry also falls through to the deferred delete.
            if (!inside && TryDeleteDir(dir)) {
                log("プログラムのフォルダを削除しました: " + dir);
            } else {
                DeleteLater(dir);
                log("プログラムのフォルダは、終了後に削除されます: " + dir);
            }
        }
        log("アンインストールが完了しました。");
    }

    /// <summary>
    /// Makes up to 10 attempts with a 500 ms pause after each failure, so it gives up after about 5
    /// seconds. If the folder is gone despite an exception, that still counts as success; exception
    /// types other than the two caught propagate.
    /// </summary>
    static bool TryDeleteDir(string dir) {
        for (int i = 0; i < 10; i++) {
            try { Directory.Delete(dir, true); return true; }
            catch (IOException) { /* 他のプロセスが掴んでいる */ }
            catch (UnauthorizedAccessException) { }
            if (!Directory.Exists(dir)) return true;
            System.Threading.Thread.Sleep(500);
        }
        return false;
    }

    // 自分が終了してから消す。パスは環境変数で渡し、cmd にはクォートで囲んで使わせる。
    static void DeleteLater(string dir) {
        string quotedDir = "\"%FILESHIFTER_DELETE_DIR%\"";
        // Up to 10 rounds, each waiting about two seconds with three loopback pings before trying
        // rmdir, and stopping as soon as the folder is gone. That is roughly 20 seconds at most.
        // The 2>nul hides errors while the folder is still locked.
        string cmd = "/c for /l %i in (1,1,10) do (ping 127.0.0.1 -n 3 >nul"
                   + " & rmdir /s /q " + quotedDir + " 2>nul"
                   + " & if not exist " + quotedDir + " exit /b 0)";
        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", cmd);
        psi.CreateNoWindow = true;
        psi.UseShellExecute = false;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        // A temporary working directory means the child process is not sitting in the folder it is
        // trying to delete.
        psi.WorkingDirectory = Path.GetTempPath();
        psi.EnvironmentVariables["FILESHIFTER_DELETE_DIR"] = dir;
        Process.Start(psi);
    }

    /// <summary>
    /// Runs FileShifter.ps1 from the install folder and turns a timeout or a non-zero exit code
    /// into an exception carrying the script's stderr.
    /// </summary>
    static void RunScript(string dir, string args) {
        // The script path is quoted, but args is appended as-is, so "uninstall-quiet purge"
        // reaches the script as two arguments.
        ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File \""
            + Path.Combine(dir, "FileShifter.ps1") + "\" " + args);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardError = true;
        psi.WorkingDirectory = Path.GetTempPath();
        using (Process p = Process.Start(psi)) {
            // Standard error is read to the end in the background while waiting, so a script that
            // writes a lot to stderr cannot block on a full pipe, and a hung one still times out.
            System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
            // 60000 ms is 60 seconds. Errors from Kill are ignored because the process may end on
            // its own in the meantime.
            if (!p.WaitForExit(60000)) {
                try { p.Kill(); } catch { }
                throw new Exception("PowerShell が時間内に終わりませんでした");
            }
            // err.Result blocks until the background read finishes, which it does once the process
            // has exited.
            if (p.ExitCode != 0) {
                throw new Exception("FileShifter.ps1 " + args + " が失敗しました (終了コード "
                    + p.ExitCode + ")\n" + err.Result.Trim());
            }
        }
    }

    /// <summary>
    /// The same three menu locations as Legacy.MenuKeys under the new names. It is the fallback
    /// used when the script is missing or fails.
    /// </summary>
    static void RemoveMenuKeys() {
        string[] keys = {
            @"Software\Classes\AllFilesystemObjects\shell\FileShifter",
            @"Software\Classes\Directory\shell\FileShifterRegister",
            @"Software\Classes\Directory\Background\shell\FileShifterRegister",
        };
        foreach (string key in keys) Registry.CurrentUser.DeleteSubKeyTree(key, false);
    }

    /// <summary>
    /// Writes a .lnk file through the shell's COM link object; the shortcut's icon is taken from
    /// the first icon in the target file.
    /// </summary>
    static void CreateShortcut(string lnk, string target, string args, string description, string workDir) {
        // Creating the ComImport class instantiates the COM object, and each interface cast
        // performs a QueryInterface on it.
        ShellLink.IShellLinkW link = (ShellLink.IShellLinkW)new ShellLink.CShellLink();
        try {
            link.SetPath(target);
            link.SetArguments(args);
            link.SetDescription(description);
            link.SetWorkingDirectory(workDir);
            link.SetIconLocation(target, 0);
            ((IPersistFile)link).Save(lnk, true);
        } finally {
            // Runs even if a setter or Save throws, so the COM reference is released in every
            // case.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// Counts only files directly in dir, not files in subfolders.
    /// </summary>
    static long DirSize(string dir) {
        long total = 0;
        foreach (string f in Directory.GetFiles(dir)) total += new FileInfo(f).Length;
        return total;
    }
}

// ---- スタートメニューのショートカット (.lnk) ----
// Shell の COM を C# から直接呼ぶ。
internal static class ShellLink {
    /// <summary>
    /// The empty class body is normal for ComImport: the Guid alone lets new create the COM object.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    internal class CShellLink { }

    /// <summary>
    /// The method order must match the COM vtable. Methods this code never calls still occupy
    /// slots, so none may be removed or reordered.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellLinkW {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}

/// <summary>
/// Fixed-size dialog built entirely in code; both the install and uninstall buttons route through
/// Run, which passes Log to the Installer.
/// </summary>
internal class SetupForm : Form {
    TextBox dirBox;
    CheckBox shortcutBox;
    Button installBtn;
    Button uninstallBtn;
    Button browseBtn;
    Button closeBtn;
    TextBox logBox;

    public SetupForm() {
        Text = AppInfo.Name + " セットアップ";
        Font = new Font("Yu Gothic UI", 10f);
        ClientSize = new Size(560, 420);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Label title = new Label();
        title.Text = AppInfo.Name + " " + AppInfo.Version;
        title.Font = new Font("Yu Gothic UI", 16f, FontStyle.Bold);
        title.AutoSize = true;
        title.Location = new Point(20, 16);

        Label desc = new Label();
        desc.Text = "右クリックメニューから、登録したフォルダへファイルをコピー / 移動できるようにします。\n管理者権限は不要で、今の Windows ユーザーだけに登録されます。";
        desc.AutoSize = false;
        desc.Size = new Size(520, 44);
        desc.Location = new Point(22, 54);

        Label dirLabel = new Label();
        dirLabel.Text = "インストール先:";
        dirLabel.AutoSize = true;
        dirLabel.Location = new Point(22, 106);

        dirBox = new TextBox();
        dirBox.Location = new Point(22, 128);
        dirBox.Size = new Size(430, 26);
        // A recorded location is preferred, so an overwrite goes to the same folder by default.
        dirBox.Text = Info.InstalledDir ?? Info.DefaultDir;

        browseBtn = new Button();
        browseBtn.Text = "参照...";
        browseBtn.Location = new Point(460, 126);
        browseBtn.Size = new Size(80, 28);
        browseBtn.Click += delegate {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.Description = AppInfo.Name + " のインストール先";
                dlg.SelectedPath = dirBox.Text;
                dlg.ShowNewFolderButton = true;
                // 選んだフォルダの直下の AppInfo.Name フォルダをインストール先にする
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    dirBox.Text = Path.Combine(dlg.SelectedPath, AppInfo.Name);
            }
        };

        shortcutBox = new CheckBox();
        shortcutBox.Text = "スタートメニューにショートカットを作る";
        shortcutBox.Checked = true;
        shortcutBox.AutoSize = true;
        shortcutBox.Location = new Point(22, 164);

        logBox = new TextBox();
        logBox.Multiline = true;
        logBox.ReadOnly = true;
        logBox.ScrollBars = ScrollBars.Vertical;
        logBox.Location = new Point(22, 196);
        logBox.Size = new Size(518, 170);
        logBox.BackColor = Color.White;
        logBox.Font = new Font("Yu Gothic UI", 9f);

        installBtn = new Button();
        installBtn.Text = "インストール";
        installBtn.Location = new Point(300, 378);
        installBtn.Size = new Size(120, 32);
        // The same registry check that relabels this button controls whether the uninstall button
        // is visible.
        if (Info.InstalledDir != null) installBtn.Text = "上書きインストール";

        uninstallBtn = new Button();
        uninstallBtn.Text = "アンインストール";
        uninstallBtn.Location = new Point(22, 378);
        uninstallBtn.Size = new Size(130, 32);
        uninstallBtn.Visible = (Info.InstalledDir != null);

        closeBtn = new Button();
        closeBtn.Text = "閉じる";
        closeBtn.Location = new Point(428, 378);
        closeBtn.Size = new Size(112, 32);

        installBtn.Click += delegate { Run(false); };
        uninstallBtn.Click += delegate { Run(true); };
        closeBtn.Click += delegate { Close(); };

        Controls.AddRange(new Control[] {
            title, desc, dirLabel, dirBox, browseBtn, shortcutBox,
            logBox, installBtn, uninstallBtn, closeBtn
        });
        // Pressing Enter starts the install.
        AcceptButton = installBtn;
    }

    void Log(string s) {
        logBox.AppendText(s + Environment.NewLine);
        // The work runs synchronously on the UI thread. Pumping messages here lets each log line
        // repaint, and it is why Run disables the buttons first.
        Application.DoEvents();
    }

    /// <summary>
    /// Uninstall uses the registered location and ignores the text box. Install uses the text box
    /// value.
    /// </summary>
    void Run(bool uninstall) {
        installBtn.Enabled = uninstallBtn.Enabled = browseBtn.Enabled = false;
        logBox.Clear();
        try {
            if (uninstall) {
                DialogResult r = MessageBox.Show(this,
                    AppInfo.Name + " をアンインストールします。\n\n登録フォルダの設定も削除しますか?\n(「いいえ」で設定を残し、再インストールしたときに引き継げます)",
                    AppInfo.Name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // This return still passes through finally, which re-enables the buttons.
                if (r == DialogResult.Cancel) return;
                bool purge = (r == DialogResult.Yes);
                Installer.Uninstall(Info.InstalledDir, purge, Log);
                MessageBox.Show(this, "アンインストールが完了しました。",
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            } else {
                Installer.Install(dirBox.Text, shortcutBox.Checked, Log);
                MessageBox.Show(this,
                    "インストールが完了しました。\n\n"
                    + "・フォルダを右クリック →「" + AppInfo.Name + " に登録」で保存先を登録\n"
                    + "・ファイルを右クリック →「" + AppInfo.Name + " へ送る」→ フォルダ → コピー / 移動\n"
                    + "・「" + AppInfo.Name + " へ送る」→「登録フォルダを管理...」で削除や並べ替え",
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
        } catch (Exception ex) {
            Log("エラー: " + ex.Message);
            MessageBox.Show(this, "失敗しました:\n" + ex.Message,
                AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        } finally {
            // Close() on success disposes the form before finally runs. This guard keeps finally
            // from touching disposed controls.
            if (!IsDisposed) {
                installBtn.Enabled = uninstallBtn.Enabled = browseBtn.Enabled = true;
                // The registry is read again, so an uninstall that failed after removing the entry
                // now hides the button.
                uninstallBtn.Visible = (Info.InstalledDir != null);
            }
        }
    }
}

internal static class Program {
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        bool silent = false, doUninstall = false, purge = false;
        string dir = null;
        foreach (string raw in args) {
            // Matching is case-insensitive. The /D= value comes from raw to keep its case, with
            // surrounding quotes trimmed. Unknown arguments are ignored.
            string a = raw.ToUpperInvariant();
            if (a == "/S" || a == "-S" || a == "/SILENT") silent = true;
            else if (a == "/UNINSTALL" || a == "-UNINSTALL" || a == "/U") doUninstall = true;
            else if (a == "/PURGE") purge = true;
            else if (a.StartsWith("/D=")) dir = raw.Substring(3).Trim('"');
        }

        // With neither /S nor /uninstall, the dialog opens and any /D= or /PURGE is ignored.
        if (!silent && !doUninstall) {
            Application.Run(new SetupForm());
            return 0;
        }

        StringBuilder sb = new StringBuilder();
        Action<string> log = delegate (string s) { sb.AppendLine(s); };
        try {
            if (doUninstall) {
                // For uninstall, the recorded location wins; /D= is used only when none is
                // recorded.
                string d = Info.InstalledDir ?? dir;
                if (!silent) {
                    DialogResult r = MessageBox.Show(
                        AppInfo.Name + " をアンインストールします。\n\n登録フォルダの設定も削除しますか?\n(「いいえ」で設定を残し、再インストールしたときに引き継げます)",
                        AppInfo.Name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (r == DialogResult.Cancel) return 0;
                    // In interactive uninstall the dialog answer replaces any /PURGE switch.
                    purge = (r == DialogResult.Yes);
                }
                Installer.Uninstall(d, purge, log);
                if (!silent) {
                    MessageBox.Show("アンインストールが完了しました。",
                        AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            } else {
                // For install, /D= wins, then the previous location, then the default. Shortcuts
                // are always created here.
                string d = dir ?? Info.InstalledDir ?? Info.DefaultDir;
                Installer.Install(d, true, log);
            }
            return 0;
        } catch (Exception ex) {
            if (!silent) {
                MessageBox.Show("失敗しました:\n" + ex.Message + "\n\n" + sb,
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            try {
                // The collected log is written only on failure, to FileShifterSetup.log in the
                // temp folder. Errors while writing it are ignored so that the exit code 1 is
                // still returned.
                string logPath = Path.Combine(Path.GetTempPath(), AppInfo.Name + "Setup.log");
                File.WriteAllText(logPath, sb + "エラー: " + ex.Message + Environment.NewLine, Encoding.UTF8);
            } catch { }
            return 1;
        }
    }
}

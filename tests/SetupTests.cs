/*
 * Tests the setup program under Mono, mostly by running FileShifterSetup.exe as a child process
 * with its own HOME, TMPDIR and working folder under a temp root that is made fresh for each test
 * and deleted afterwards. Results are checked through the file system and through Mono's on-disk
 * registry files, which KeyDir, RegValue and SetRegValue read and write directly. Two tests
 * instead call Installer and SetupForm inside the test process, against the current user's real
 * registry, and delete the uninstall key in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// The setup works on the registry and the profile folders, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each run of FileShifterSetup.exe gets its own HOME (under Mono its own registry and profile
// folders), temp folder and working folder (where Mono puts the Start-menu folder).
public class SetupTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "fileshifter-test-" + Guid.NewGuid().ToString("N"));
    string Home { get { return Path.Combine(root, "home"); } }

    /// <summary>
    /// These are the context-menu keys that the uninstall test plants with a command subkey and
    /// then expects to be gone.
    /// </summary>
    static readonly string[] MenuKeys = {
        @"Software\Classes\AllFilesystemObjects\shell\FileShifter",
        @"Software\Classes\Directory\shell\FileShifterRegister",
        @"Software\Classes\Directory\Background\shell\FileShifterRegister",
    };

    public SetupTests() {
        // home, tmp and cwd must exist before Setup starts a process with them as HOME, TMPDIR and
        // working folder.
        foreach (string d in new[] { "home", "tmp", "cwd" }) Directory.CreateDirectory(Path.Combine(root, d));
    }

    public void Dispose() {
        // The recursive delete also removes the Mono registry and the log that the runs left under
        // root.
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Only the executable path is quoted; the arguments are joined with single spaces as they are,
    /// so Mono's shell-like parsing applies to them.
    /// </summary>
    int Setup(params string[] args) {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\""
            + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileShifterSetup.exe") + "\" " + string.Join(" ", args));
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["HOME"] = Home;
        // The failure test reads the setup log from this folder, as tmp/FileShifterSetup.log.
        psi.EnvironmentVariables["TMPDIR"] = Path.Combine(root, "tmp");
        psi.WorkingDirectory = Path.Combine(root, "cwd");
        using (Process p = Process.Start(psi)) {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    // Mono keeps HKEY_CURRENT_USER under $HOME/.mono/registry/CurrentUser: a folder a key,
    // lower-cased, and its values in values.xml.
    string KeyDir(string key) {
        // For example, Software\Classes\Directory\shell\FileShifterRegister becomes
        // Home/.mono/registry/CurrentUser/software/classes/directory/shell/fileshifterregister.
        return Path.Combine(Home, ".mono/registry/CurrentUser", key.ToLowerInvariant().Replace('\\', '/'));
    }

    string RegValue(string key, string name) {
        string file = Path.Combine(KeyDir(key), "values.xml");
        // Returns null both when the key has no values file and when no value has the given name.
        if (!File.Exists(file)) return null;
        return XDocument.Load(file).Root.Elements("value")
            .Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
    }

    void SetRegValue(string key, string name, string value) {
        // Rewrites values.xml with this one string value, so any other values already in the key
        // are lost.
        Directory.CreateDirectory(KeyDir(key));
        new XElement("values", new XElement("value", new XAttribute("name", name),
            new XAttribute("type", "string"), value)).Save(Path.Combine(KeyDir(key), "values.xml"));
    }

    [Fact]
    public void SilentInstallCopiesFilesAndRecordsUninstallEntry() {
        string dir = Path.Combine(root, "app");
        Assert.Equal(0, Setup("/S", "/D=" + dir));
        foreach (string f in new[] { "FileShifter.exe", "FileShifter.ps1", "README.txt", "FileShifterSetup.exe" })
            Assert.True(File.Exists(Path.Combine(dir, f)), f);
        Assert.Equal(dir, RegValue(Info.UninstallKey, "InstallLocation"));
        // The expected path uses "/" because dir is a Unix path here.
        Assert.Equal("\"" + dir + "/FileShifterSetup.exe\" /uninstall", RegValue(Info.UninstallKey, "UninstallString"));
    }

    [Fact]
    public void InstallAgainRemovesThePreviousFolderButNotTheSameOne() {
        string first = Path.Combine(root, "first"), second = Path.Combine(root, "second");
        Assert.Equal(0, Setup("/S", "/D=" + first));
        Assert.Equal(0, Setup("/S", "/D=" + second));
        // Installing to a second folder is expected to delete the folder recorded by the first
        // install.
        Assert.False(Directory.Exists(first));
        // Mono's Process.Start reads the command line as a shell does: two backslashes pass one.
        Assert.Equal(0, Setup("/S", "/D=" + second + "\\\\"));
        Assert.True(File.Exists(Path.Combine(second, "FileShifter.exe")));
        Assert.Equal(second, RegValue(Info.UninstallKey, "InstallLocation"));
    }

    [Fact]
    public void SilentUninstallKeepsSettingsUnlessPurged() {
        // config is the settings folder that a plain uninstall must keep and /PURGE must delete.
        string dir = Path.Combine(root, "app"), config = Path.Combine(Home, ".config/FileShifter");
        Assert.Equal(0, Setup("/S", "/D=" + dir));
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "folders.json"), "[]");
        Assert.Equal(0, Setup("/uninstall", "/S"));
        Assert.False(Directory.Exists(dir));
        // In Mono's registry, a deleted key means its folder is gone.
        Assert.False(Directory.Exists(KeyDir(Info.UninstallKey)));
        Assert.True(File.Exists(Path.Combine(config, "folders.json")));

        // Reinstalling is needed because the uninstall above removed both the files and the
        // uninstall key.
        Assert.Equal(0, Setup("/S", "/D=" + dir));
        Assert.Equal(0, Setup("/uninstall", "/S", "/PURGE"));
        Assert.False(Directory.Exists(config));
    }

    [Fact]
    public void InstallCarriesOverFileDashButNeverOverwritesSettings() {
        const string oldKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FileDash";
        const string oldMenu = @"Software\Classes\Directory\shell\FileDashRegister";
        string oldDir = Path.Combine(root, "FileDash"), oldConfig = Path.Combine(Home, ".config/FileDash");
        // The second install finds FileDash again, and FileShifter's settings already there.
        foreach (string folders in new[] { "[\"first\"]", "[\"second\"]" }) {
            // The old folders and menu key are created again on each pass, because the previous
            // install removed them.
            Directory.CreateDirectory(oldDir);
            Directory.CreateDirectory(oldConfig);
            Directory.CreateDirectory(KeyDir(oldMenu));
            // The old uninstall key's InstallLocation is what leads the setup to the old program
            // folder.
            SetRegValue(oldKey, "InstallLocation", oldDir);
            File.WriteAllText(Path.Combine(oldConfig, "folders.json"), folders);
            Assert.Equal(0, Setup("/S", "/D=" + Path.Combine(root, "app")));
            // On the first pass, FileDash's ["first"] is carried over. On the second pass, the
            // FileShifter settings already exist, so ["second"] is not copied and the file still
            // holds ["first"].
            Assert.Equal("[\"first\"]", File.ReadAllText(Path.Combine(Home, ".config/FileShifter/folders.json")));
            Assert.False(Directory.Exists(oldDir));
            Assert.False(Directory.Exists(oldConfig));
            Assert.False(Directory.Exists(KeyDir(oldKey)));
            Assert.False(Directory.Exists(KeyDir(oldMenu)));
        }
    }

    [Fact]
    public void SilentInstallFailureExitsWithOneAndLogsTheError() {
        string file = Path.Combine(root, "file");
        File.WriteAllText(file, "");
        // The target lies under a regular file, so the install folder cannot be created and the
        // run must exit with 1.
        Assert.Equal(1, Setup("/S", "/D=" + Path.Combine(file, "app")));
        Assert.StartsWith("エラー: ", File.ReadAllLines(Path.Combine(root, "tmp/FileShifterSetup.log")).Last());

        // A script that outlasts the 60-second limit is killed and fails the install.
        string bin = Path.Combine(root, "bin"), path = Environment.GetEnvironmentVariable("PATH");
        Directory.CreateDirectory(bin);
        // This fake powershell.exe sleeps for 90 seconds, past the 60-second limit, so this test
        // takes at least a minute.
        File.WriteAllText(Path.Combine(bin, "powershell.exe"), "#!/bin/sh\nexec sleep 90\n");
        Process.Start("chmod", "+x \"" + Path.Combine(bin, "powershell.exe") + "\"").WaitForExit();
        // ProcessStartInfo copies this process's environment when it is created, so the setup
        // child finds the fake first on PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try {
            Assert.Equal(1, Setup("/S", "/D=" + Path.Combine(root, "app")));
        } finally {
            // PATH is restored in finally so that later tests run the real PowerShell.
            Environment.SetEnvironmentVariable("PATH", path);
        }
        Assert.Contains("時間内に終わりませんでした", File.ReadAllLines(Path.Combine(root, "tmp/FileShifterSetup.log")).Last());
    }

    [Fact]
    public void UninstallWithoutScriptRemovesMenuKeysDirectly() {
        string dir = Path.Combine(root, "app");
        Assert.Equal(0, Setup("/S", "/D=" + dir));
        // Each menu key is planted as an empty key with a command subkey.
        foreach (string key in MenuKeys) Directory.CreateDirectory(KeyDir(key + @"\command"));
        // Without the script, the uninstall is expected to delete the whole menu key trees itself.
        File.Delete(Path.Combine(dir, "FileShifter.ps1"));
        Assert.Equal(0, Setup("/uninstall", "/S"));
        Assert.All(MenuKeys, key => Assert.False(Directory.Exists(KeyDir(key))));
    }

    // In this process: the log and the window are not seen from outside. Uses this user's registry.
    [Fact]
    public void InstallCreatesStartMenuShortcutsAndUninstallRemovesThem() {
        // The working folder is saved and redirected because Mono places the Start-menu folder
        // under it.
        string dir = Path.Combine(root, "app"), cwd = Environment.CurrentDirectory;
        List<string> log = new List<string>();
        Environment.CurrentDirectory = Path.Combine(root, "cwd");
        try {
            // log.Add collects the messages that a child process would otherwise write to its log
            // file.
            Installer.Install(dir, true, log.Add);
            Assert.Contains("スタートメニューにショートカットを作成しました", log);
            // Under Mono, the shortcut file is read as text lines, checked here for Target= and
            // Arguments= entries.
            string[] manage = File.ReadAllLines(Path.Combine(Info.StartMenuDir, "FileShifter 登録フォルダの管理.lnk"));
            Assert.Contains("Target=" + Path.Combine(dir, "FileShifter.exe"), manage);
            Assert.Contains("Arguments=manage", manage);
            string[] uninstall = File.ReadAllLines(Path.Combine(Info.StartMenuDir, "FileShifter をアンインストール.lnk"));
            Assert.Contains("Target=" + Path.Combine(dir, "FileShifterSetup.exe"), uninstall);
            Assert.Contains("Arguments=/uninstall", uninstall);

            Installer.Uninstall(dir, false, log.Add);
            Assert.False(Directory.Exists(Info.StartMenuDir));
        } finally {
            Environment.CurrentDirectory = cwd;
            // With false, DeleteSubKeyTree does not throw when the key is missing, so cleanup also
            // works after a failed assertion.
            Registry.CurrentUser.DeleteSubKeyTree(Info.UninstallKey, false);
        }
    }

    [Fact]
    public void WindowOffersOverwriteAndUninstallOnlyWithAnInstallRecorded() {
        string dir = Path.Combine(root, "app");
        try {
            // With an install recorded, the form is expected to prefill the folder box with it,
            // offer the overwrite button and show the uninstall button.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Info.UninstallKey)) k.SetValue("InstallLocation", dir);
            using (SetupForm form = new SetupForm()) {
                form.Show();
                Assert.Equal(dir, form.Controls.OfType<TextBox>().First().Text);
                Assert.Contains(form.Controls.OfType<Button>(), b => b.Text == "上書きインストール");
                Assert.True(form.Controls.OfType<Button>().Single(b => b.Text == "アンインストール").Visible);
            }
            // Without the key, the form is expected to fall back to Info.DefaultDir, offer a plain
            // install and hide the uninstall button.
            Registry.CurrentUser.DeleteSubKeyTree(Info.UninstallKey, false);
            using (SetupForm form = new SetupForm()) {
                form.Show();
                Assert.Equal(Info.DefaultDir, form.Controls.OfType<TextBox>().First().Text);
                Assert.Contains(form.Controls.OfType<Button>(), b => b.Text == "インストール");
                Assert.False(form.Controls.OfType<Button>().Single(b => b.Text == "アンインストール").Visible);
            }
        } finally {
            // This runs again in finally so that an assertion failure in the first block does not
            // leave the key behind.
            Registry.CurrentUser.DeleteSubKeyTree(Info.UninstallKey, false);
        }
    }
}

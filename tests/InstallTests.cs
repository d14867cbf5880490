using System; using System.Collections.Generic; using System.IO; using System.Web.Script.Serialization; using LanteDor.YandexWrapper; using Microsoft.Win32; using Xunit;
public class InstallTests {
    static readonly string Bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages"), Setup = Path.Combine(Bundled, "Yandex.exe");
    /// <summary>
    /// Reads the same embedded list the program ships, so these tests follow any change to it.
    /// </summary>
    static Program.Package[] Listed() { using (StreamReader reader = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("packages.json"))) return new JavaScriptSerializer().Deserialize<Program.Package[]>(reader.ReadToEnd()); }
    static string Installed() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Yandex", "YandexBrowser", "Application", "browser.exe"); }

    [Fact] public void RunInstallsTheListedPackagesFromTheirBundledCopies() {
        Sandbox.Fresh();
        List<string> lines = Sandbox.Run(Listed());
        Assert.Contains("Яндекс Браузер: установлен", lines); Assert.Contains("7-Zip: установлен", lines); Assert.Equal("Установка завершена.", lines[lines.Count - 1]);
        Assert.Equal(Installed(), BrowserPresence.Find());
        // The run also writes its lines to a log under LocalApplicationData, which must hold the
        // same lines.
        string log = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanteDor", "SoftBox", "last-install.log"));
        Assert.Contains("7-Zip: установлен", log); Assert.Contains("Установка завершена.", log);
    }

    /// <summary>
    /// Each row gives a size and hash for the bundled 7z-x64.msi that the check is expected to
    /// reject; the rows differ in size and in the hash's first byte.
    /// </summary>
    [Theory, InlineData("119", "e9d4234a75fce679fd756b163298022aabc274129da2717adc7c2d29432d8ce7"), InlineData("118", "00d4234a75fce679fd756b163298022aabc274129da2717adc7c2d29432d8ce7")]
    public void RunDoesNotRunABundledCopyWhoseSizeOrHashIsOff(string size, string sha256) {
        Sandbox.Fresh();
        // The mirror is port 1 on localhost; the test expects fetching a fresh copy to fail, so
        // the run ends with one error and the rejected file never runs.
        List<string> lines = Sandbox.Run(new Program.Package { name = "7-Zip", file = "7z-x64.msi", args = "/qn", size = size, sha256 = sha256, mirror_url = "http://localhost:1/7z-x64.msi" });
        Assert.Contains("7-Zip: локальный файл устарел, загружаем проверенную копию.", lines);
        Assert.DoesNotContain("7-Zip: запуск установщика", lines); Assert.Equal("Завершено с ошибками: 1", lines[lines.Count - 1]);
    }

    [Fact] public void RunCountsAnInstallerThatExitsNonZeroAsAFailure() {
        // empty.msi goes into the shared Packages folder, not the sandbox, so it outlives the
        // test.
        Sandbox.Fresh(); File.WriteAllText(Path.Combine(Bundled, "empty.msi"), "");
        // msiexec.exe refuses an empty package with 1619, which arrives here in 8 bits as 83.
        List<string> lines = Sandbox.Run(new Program.Package { name = "Empty", file = "empty.msi", args = "", size = "0", sha256 = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", mirror_url = "http://localhost:1/empty.msi" });
        Assert.Contains("Empty: запуск установщика", lines); Assert.Contains("Empty: Код установщика: 83", lines); Assert.Equal("Завершено с ошибками: 1", lines[lines.Count - 1]);
    }

    [Fact] public void RunSkipsABrowserThatIsAlreadyPresent() {
        Sandbox.Fresh(); Directory.CreateDirectory(Path.GetDirectoryName(Installed())); File.Copy(Setup, Installed());
        List<string> lines = Sandbox.Run(Listed()[0]);
        Assert.Contains("Яндекс Браузер: уже установлен", lines); Assert.DoesNotContain("Яндекс Браузер: подготовка", lines); Assert.Equal("Установка завершена.", lines[lines.Count - 1]);
    }

    [Fact] public void SignatureRefusesAnUnsignedFileAndAnotherPublisher() {
        Signature.Verify(Setup);
        // The test assembly is expected to carry no signature, giving 0x800B0100; the xUnit
        // assembly is signed by another publisher.
        Assert.Equal("Windows не подтвердила подпись установщика: 0x800B0100", Assert.Throws<IOException>(() => Signature.Verify(typeof(Program).Assembly.Location)).Message);
        Assert.Equal("Установщик подписан другим издателем.", Assert.Throws<IOException>(() => Signature.Verify(typeof(FactAttribute).Assembly.Location)).Message);
        // Signed by "YANDEX stand-in publisher": a name that holds the publisher's is not the publisher.
        Assert.Equal("Установщик подписан другим издателем.", Assert.Throws<IOException>(() => Signature.Verify(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OtherPublisher.exe"))).Message);
    }

    [Fact] public void UsableAcceptsOnlyTheBrowserFileInThisProfile() {
        // other is a sibling of the test home, so it lies outside this profile.
        string folder = Sandbox.Fresh(), other = Path.Combine(Path.GetDirectoryName(Sandbox.Home), "other-user"); Directory.CreateDirectory(other);
        File.Copy(Setup, Path.Combine(folder, "browser.exe")); File.Copy(Setup, Path.Combine(folder, "setup.exe"));
        // plain holds an unsigned file under the accepted name, so only the signature sets it
        // apart.
        File.Copy(Setup, Path.Combine(other, "browser.exe"), true); Directory.CreateDirectory(Path.Combine(folder, "plain")); File.Copy(typeof(Program).Assembly.Location, Path.Combine(folder, "plain", "browser.exe"));
        Assert.True(BrowserPresence.Usable(Path.Combine(folder, "browser.exe")));
        Assert.False(BrowserPresence.Usable(Path.Combine(folder, "setup.exe")));
        Assert.False(BrowserPresence.Usable(Path.Combine(other, "browser.exe")));
        Assert.False(BrowserPresence.Usable(Path.Combine(folder, "plain", "browser.exe")));
    }

    [Fact] public void FindFindsABrowserRegisteredOnlyUnderAppPaths() {
        string browser = Path.Combine(Sandbox.Fresh(), "browser.exe"), key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\browser.exe";
        File.Copy(Setup, browser);
        Assert.Null(BrowserPresence.Find());
        // The fresh folder alone is not a place Find searches, hence null first; the registered
        // value is quoted, so Find is expected to strip the quotes.
        try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(null, "\"" + browser + "\""); Assert.Equal(browser, BrowserPresence.Find()); }
        finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
    }
}

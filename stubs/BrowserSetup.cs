// Stand-in for the browser's Windows setup program (stubs/packages/Yandex.exe), which can't be had here.
// Run, it copies itself to LocalApplicationData/Yandex/YandexBrowser/Application/browser.exe, the first folder
// BrowserPresence.Find looks in, and exits 0; its company, product and file version let BrowserPresence accept it.
// Made with: mcs -out:Yandex.exe BrowserSetup.cs; openssl req -x509 -newkey rsa:2048 -nodes -days 3650
//   -subj "/CN=YANDEX LLC" -keyout key.pem -out cert.pem (a throw-away certificate under the publisher's name);
//   osslsigncode sign -certs cert.pem -key key.pem -in Yandex.exe -out packages/Yandex.exe
// tests/OtherPublisher.exe is the same program signed the same way as "/CN=YANDEX stand-in publisher".
using System; using System.IO; using System.Reflection;
[assembly: AssemblyCompany("Yandex (stand-in)")] [assembly: AssemblyProduct("Yandex Browser stand-in")] [assembly: AssemblyFileVersion("24.1.0.2")]
static class BrowserSetup {
    static int Main() {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Yandex", "YandexBrowser", "Application");
        Directory.CreateDirectory(folder); File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(folder, "browser.exe"), true);
        return 0;
    }
}

/*
 * Tests the package download against a local HttpListener mirror that serves a fixed 1000-byte
 * body. Each test builds a Package aimed at that mirror, calls the private Download through
 * Sandbox into a file in a fresh sandbox folder, and checks the notes it reported and the bytes
 * left on disk. The contentRange field lets a test make the mirror answer a resumed request with a
 * wrong range.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Net; using System.Net.Sockets; using System.Security.Cryptography; using System.Threading; using LanteDor.YandexWrapper; using Xunit;
public class DownloadTests : IDisposable {
    /// <summary>
    /// Byte i is i*7 cut to 8 bits (i=37 gives 259, kept as 3), so the pattern shifts along the
    /// body and a resume at the wrong offset shows up in the byte comparison.
    /// </summary>
    readonly byte[] body = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
    readonly HttpListener listener = new HttpListener(); readonly int port; readonly string path;
    readonly List<string> notes = new List<string>();
    string contentRange; // the Content-Range a resumed answer carries; null for the right one
    public DownloadTests() {
        // Binding to port 0 lets the system pick a free port; it is read and released so the
        // HttpListener can claim it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        listener.Prefixes.Add("http://localhost:" + port + "/"); listener.Start(); new Thread(Serve) { IsBackground = true }.Start();
        path = Path.Combine(Sandbox.Fresh(), "file.bin");
    }
    /// <summary>The mirror: the whole body, or from a "bytes=N-" Range on with 206.</summary>
    void Serve() {
        // Only the open form "bytes=N-" is parsed: "bytes=400-" loses its six-character prefix and
        // the trailing dash, giving 400.
        try { while (true) { HttpListenerContext context = listener.GetContext(); string range = context.Request.Headers["Range"]; int from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
            if (range != null) { context.Response.StatusCode = 206; context.Response.AddHeader("Content-Range", contentRange ?? "bytes " + from + "-999/1000"); }
            // Closing the listener in Dispose makes GetContext throw, which ends this background
            // loop.
            context.Response.OutputStream.Write(body, from, body.Length - from); context.Response.Close(); } } catch (Exception) { }
    }
    public void Dispose() { listener.Close(); }
    /// <summary>
    /// By default the expected hash is the body's SHA-256 in uppercase hex without dashes; the host
    /// is passed in so a test can aim at a name other than localhost.
    /// </summary>
    Program.Package Package(string host, string sha256 = null) { using (SHA256 hasher = SHA256.Create()) return new Program.Package { name = "Test", file = "file.bin", size = "1000", sha256 = sha256 ?? BitConverter.ToString(hasher.ComputeHash(body)).Replace("-", ""), mirror_url = "http://" + host + ":" + port + "/file.bin" }; }
    List<string> Download(Program.Package package) { Sandbox.Call("Download", package, path, (Action<string>)notes.Add); return notes; }

    [Fact] public void DownloadFetchesTheWholeFile() {
        Assert.Equal(new[] { "Test: загрузка · localhost" }, Download(Package("localhost")));
        Assert.Equal(body, File.ReadAllBytes(path));
    }

    [Fact] public void DownloadResumesAKeptPartialFileOnlyOnTheMatchingRange() {
        File.WriteAllBytes(path, body.Take(400).ToArray());
        Assert.Equal(new[] { "Test: докачка с 0 МиБ · localhost" }, Download(Package("localhost")));
        Assert.Equal(body, File.ReadAllBytes(path));
        // A total of 1001 against the package size of 1000 is expected to make the resume fail.
        File.WriteAllBytes(path, body.Take(400).ToArray()); contentRange = "bytes 400-999/1001";
        Assert.Equal("Сервер вернул другой диапазон файла.", Assert.Throws<IOException>(() => Download(Package("localhost"))).Message);
    }

    [Fact] public void DownloadGivesUpAfterThreeHashMismatchesAndLeavesNoFile() {
        Assert.Equal("SHA-256 скачанного файла не совпадает.", Assert.Throws<IOException>(() => Download(Package("localhost", new string('0', 64)))).Message);
        Assert.Equal(5, notes.Count); Assert.False(File.Exists(path));
    }

    [Fact] public void DownloadFallsBackFromTheApiHost() {
        List<string> notes = Download(Package("api.localhost"));
        Assert.Equal("Test: загрузка · api.localhost", notes[0]); Assert.Equal("Test: загрузка · localhost", notes[notes.Count - 1]);
        Assert.Equal(body, File.ReadAllBytes(path));
    }
}

using System; using System.Collections.Generic; using System.IO; using System.Reflection; using System.Runtime.ExceptionServices; using LanteDor.YandexWrapper; using Xunit;
// The tests share environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
/// <summary>
/// Keeps what a test installs inside the test home (HOME comes from test.runsettings): each test gets a fresh
/// LocalApplicationData through XDG_DATA_HOME, and stubs/ (msiexec.exe) goes first on PATH.
/// </summary>
static class Sandbox {
    internal static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    static Sandbox() { Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")); }
    internal static string Fresh() { string folder = Path.Combine(Home, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder); return folder; }
    /// <summary>Calls a private static method of Program and throws what it throws.</summary>
    internal static object Call(string method, params object[] arguments) {
        try { return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }
    /// <summary>Runs Program.Run as the button does and returns the lines it reported.</summary>
    internal static List<string> Run(params Program.Package[] packages) { Lines lines = new Lines(); Call("Run", packages, lines); return lines.All; }
    sealed class Lines : IProgress<string> { internal readonly List<string> All = new List<string>(); public void Report(string line) { lock (All) All.Add(line); } }
}

/*
 * Checks the report RecordAndSend writes for an install result: with no stats host reachable it
 * stays as one pending JSON file in a fresh sandbox, named after its e field and carrying this
 * machine's id in p. PcId is checked to give one stable id.
 */
using System; using System.Collections.Generic; using System.IO; using System.Web.Script.Serialization; using LanteDor.YandexWrapper; using Xunit;
public class TelemetryTests {
    static Dictionary<string, string> Queued(InstallResult result) {
        string queue = Path.Combine(Sandbox.Fresh(), "LanteDor", "SoftBox");
        Telemetry.RecordAndSend(result);
        // No stats host answers here, so the report stays queued.
        string[] files = Directory.GetFiles(queue, "*.pending.json"); Assert.Single(files);
        Dictionary<string, string> fields = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(files[0]));
        Assert.Equal(Path.GetFileName(files[0]), fields["e"] + ".pending.json"); Assert.Equal(Telemetry.PcId(), fields["p"]);
        return fields;
    }

    [Fact] public void RecordAndSendQueuesTheReportWhileNoHostTakesIt() {
        Dictionary<string, string> fields = Queued(new InstallResult { Outcome = "new_install", Prior = false, Post = true, BrowserVersion = "24.1.0.2", ExitCode = 0 });
        // Flags are written as 0 or 1, and the program version goes in as v.
        Assert.Equal("new_install", fields["o"]); Assert.Equal("0", fields["pre"]); Assert.Equal("1", fields["post"]); Assert.Equal("24.1.0.2", fields["bv"]); Assert.Equal("0", fields["code"]); Assert.Equal("0.3.2", fields["v"]);
        fields = Queued(new InstallResult { Outcome = "failure", Prior = false, Post = false, BrowserVersion = "24.1 beta" });
        // A version such as "24.1 beta" is left out of bv, and an unset ExitCode adds no code
        // field.
        Assert.False(fields.ContainsKey("bv")); Assert.False(fields.ContainsKey("code"));
    }

    [Fact] public void PcIdKeepsOneId() {
        Sandbox.Fresh(); string id = Telemetry.PcId();
        Assert.Matches("^[0-9a-f]{32}$", id); Assert.Equal(id, Telemetry.PcId());
    }
}

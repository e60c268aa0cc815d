using System.Net.Http.Json;
using System.Text.Json;
using ImapMigration.Core.License;
using ImapMigration.Core.Settings;
using Xunit;

namespace ImapMigration.Tests;

public sealed class LicenseTests
{
    /// <summary>
    /// Five groups of five letters and digits; shorter or TRIAL-prefixed keys are refused before
    /// any request is sent.
    /// </summary>
    private const string WellShaped = "AB1CD-EFGH2-IJKL3-MNOP4-QRST5";

    [Fact]
    public async Task AnUnlicensedCopyIsATrialAndNoKeyPassesTheActivation()
    {
        var (router, _) = TestData.Start();
        var status = await router.Run("license.status");
        Assert.True(status.GetProperty("trial").GetBoolean());
        Assert.Equal(25, status.GetProperty("limitLetters").GetInt32());

        async Task<string?> Activate(object payload) => (await router.Run("license.activate", payload)).GetProperty("result").GetString();
        Assert.Equal("invalidKey", await Activate(new { key = "" }));
        Assert.Equal("invalidKey", await Activate(new { key = "AB1CD-EFGH2" }));
        Assert.Equal("invalidKey", await Activate(new { key = "TRIAL-AB12-CD34-EF56" }));
        Assert.Equal("noEmail", await Activate(new { key = WellShaped }));
        // The well-shaped key reaches the server, whose answer here is invalid, so the status
        // stays unactivated.
        Assert.Equal("invalid", await Activate(new { key = WellShaped, email = "ann@example.com" }));

        using var http = new HttpClient();
        var posted = await http.GetFromJsonAsync<JsonElement>("http://127.0.0.1:18080/posted");
        Assert.Contains(posted.EnumerateArray(), p => p.GetProperty("path").GetString() == "/activate"
            && p.GetProperty("fields").GetProperty("key").GetString() == WellShaped);
        Assert.False((await router.Run("license.status")).GetProperty("activated").GetBoolean());
    }

    [Fact]
    public void AnActivationIsOnlyTakenFromTheServerAndOnlyForThisMachine()
    {
        var license = new LicenseModule();
        var settings = new UserSettings();
        // A Blocked result is returned as it is even when it carries an activation key; an Ok
        // without one becomes ServerError, and neither stores the license key.
        Assert.Equal(ActivationResult.Blocked, license.CompleteActivation(settings, WellShaped, "a@b.c", new ActivationServerResponse { Result = ActivationResult.Blocked, ActivationKey = "x" }));
        Assert.Equal(ActivationResult.ServerError, license.CompleteActivation(settings, WellShaped, "a@b.c", new ActivationServerResponse { Result = ActivationResult.Ok }));
        Assert.Null(settings.LicenseKey);

        // Settings carrying an activation key granted elsewhere are evaluated as a trial, marked
        // dirty for saving, and have their activation key cleared.
        var copied = new UserSettings { LicenseKey = WellShaped, ActivationKey = "granted elsewhere", ActivationHardwareId = "0000-0000-0000-0000" };
        var (info, dirty) = license.Evaluate(copied);
        Assert.True(info.IsTrial);
        Assert.True(dirty);
        Assert.Null(copied.ActivationKey);
    }
}

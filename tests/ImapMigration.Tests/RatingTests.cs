using System.Net.Http.Json;
using System.Text.Json;
using ImapMigration.Core.Storage;
using PelroDex.Rating;
using Xunit;

namespace ImapMigration.Tests;

public sealed class RatingTests
{
    [Fact]
    public async Task TheRatingCommandsRunAgainstTheStandInServer()
    {
        var (router, host) = TestData.Start();
        Assert.Equal("no", (await router.Run("rating.begin")).GetProperty("result").GetString());
        router.StartRating(() => 0);
        // Polls up to 100 times at 50 ms, about five seconds in all, until a policy time has been
        // stored.
        for (int i = 0; i < 100 && new RatingStateStore(AppPaths.DataDirectory).Read().PolicyTime == 0; i++)
            await Task.Delay(50);
        Assert.Equal("show", (await router.Run("rating.begin")).GetProperty("result").GetString());
        Assert.True((await router.Run("rating.star", new { stars = 4 })).GetProperty("ok").GetBoolean());
        Assert.Equal("Stand-in reviews", (await router.Run("rating.rate", new { stars = 4 })).GetProperty("reviewTitle").GetString());
        Assert.True((await router.Run("rating.openReview")).GetProperty("ok").GetBoolean());
        Assert.Contains(host.Opened, url => url.StartsWith(RatingUrls.Server + "go.php?pid=104&") && url.Contains("&event_id="));
        Assert.Equal("empty", (await router.Run("rating.feedback", new { text = " " })).GetProperty("result").GetString());

        var store = new RatingStateStore(AppPaths.DataDirectory);
        // After rating, the state is 3; later leaves it unchanged, while never moves it to 2.
        Assert.Equal(3, store.Read().State);
        await router.Run("rating.later");
        Assert.Equal(3, store.Read().State);
        await router.Run("rating.never");
        Assert.Equal(2, store.Read().State);

        using var http = new HttpClient();
        var posted = await http.GetFromJsonAsync<JsonElement>("http://127.0.0.1:18080/posted");
        // Form fields arrive as strings, so the star count is compared as "4".
        Assert.Contains(posted.EnumerateArray(), p => p.GetProperty("path").GetString() == "/rating/api/rating.php"
            && p.GetProperty("fields").TryGetProperty("action", out var a) && a.GetString() == "rate"
            && p.GetProperty("fields").GetProperty("stars").GetString() == "4");
    }

    [Fact]
    public async Task TheBuyPageCarriesTheProductAndTheNeutralAffiliate()
    {
        var (router, host) = TestData.Start();
        await router.Run("ui.openBuyPage", new { source = "trial-limit" });
        string url = Assert.Single(host.Opened);
        Assert.StartsWith("https://galtetra.com/order/?id=104&lang=", url);
        Assert.Contains("&pid=104&a_aid=SO&", url);
        // The source trial-limit loses its hyphen and gains the action- prefix; the comma before
        // the version part is percent-encoded as %2C.
        Assert.Contains("utm_content=action-triallimit%2Cv-", url);
        Assert.EndsWith("&utm_term=imm", url);
    }
}

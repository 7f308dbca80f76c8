/*
 * Checks driver-to-app tag matching, Tags equality, id uniqueness under parallel calls, version
 * string comparisons, licence checks on app capabilities and platforms, and which driver types
 * count as test drivers.
 */
using Nornenor.ZalviBex.Server;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// The app's tags are MyGame, Android, 12.1, dev1, id1, and "unknown" leaves a field open. The
    /// rows show "game" and "ANDROID" matching, "12" matching 12.1, and "DEV1", "id", "13" and
    /// "__default__" not matching.
    /// </summary>
    [Theory]
    [InlineData("game", "unknown", "unknown", "unknown", "unknown", true)]
    [InlineData("unknown", "ANDROID", "12", "unknown", "id1", true)]
    [InlineData("other", "unknown", "unknown", "unknown", "unknown", false)]
    [InlineData("unknown", "ios", "unknown", "unknown", "unknown", false)]
    [InlineData("unknown", "unknown", "13", "unknown", "unknown", false)]
    [InlineData("unknown", "unknown", "unknown", "DEV1", "unknown", false)]
    [InlineData("unknown", "unknown", "unknown", "unknown", "id", false)]
    [InlineData("__default__", "unknown", "unknown", "unknown", "unknown", false)]
    public void DriverTagsFilterApps(string name, string platform, string version, string device, string appId, bool matches)
    {
        var app = new Tags("MyGame", "Android", "12.1", "dev1", "id1");
        Assert.Equal(matches, app.IsMatchingTags(new Tags(name, platform, version, device, appId)));
    }

    [Fact]
    public void EqualTagsAreOneKeyAndConcurrentIdsAreUnique()
    {
        var keys = new System.Collections.Generic.HashSet<Tags> { new Tags("MyGame", "Android", "12", "dev1", "id1") };
        // Differs only in GameEngine and OlderVersion, yet the set rejects it, so those two take
        // no part in equality.
        Assert.False(keys.Add(new Tags("MyGame", "Android", "12", "dev1", "id1") { GameEngine = "UNITY", OlderVersion = true }));
        Assert.True(keys.Add(new Tags("MyGame", "Android", "12", "dev1", "id2")));

        var ids = new System.Collections.Concurrent.ConcurrentBag<string>();
        // 400000 ids drawn on up to four threads. The set's size equals the bag's, so no id
        // repeats.
        System.Threading.Tasks.Parallel.For(0, 400000, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 4 }, _ => ids.Add(UniqueNumberGenerator.GenerateUniqueId()));
        Assert.Equal(ids.Count, new System.Collections.Generic.HashSet<string>(ids).Count);
    }

    /// <summary>
    /// True when the argument is older than the receiver. Parts compare as numbers (1.10 above
    /// 1.9), quotes are ignored and a missing part counts as 0 ("2.0" against "2" is false).
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("\"2.2.0\"", "2.1.1", true)]
    [InlineData("2.1.0", "2.1.1", false)]
    [InlineData("2.1.1", "2.1.1", false)]
    [InlineData("2.0", "2", false)]
    [InlineData("2.0.1", "2", true)]
    public void VersionComparison(string version1, string version2, bool expected)
    {
        Assert.Equal(expected, version1.IsVersionOlder(version2));
    }

    /// <summary>
    /// Quotes are ignored, "10.1" does not count as major version one, and a "v" prefix fails the
    /// check.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", true)]
    [InlineData("\"1.0\"", true)]
    [InlineData("10.1", false)]
    [InlineData("v1.2", false)]
    public void MajorVersionOne(string version, bool expected)
    {
        Assert.Equal(expected, version.IsMajorVersionOne());
    }

    /// <summary>
    /// An app with no capabilities is accepted. "x" passes against "x^y", "x^z" fails on z, and an
    /// app listing "x" twice fails against a licence with one "x".
    /// </summary>
    [Theory]
    [InlineData("", "", true)]
    [InlineData("x", "x^y", true)]
    [InlineData("x^z", "x^y", false)]
    [InlineData("x^x", "x", false)]
    public void AppCapabilitiesMustBeInTheLicence(string appTags, string licenceTags, bool accepted)
    {
        var app = new AppWebSocketHandler();
        app.Init(null, new AppDetails(appId: "a", sDKType: appTags.Length == 0 ? new string[0] : appTags.Split('^')));
        Assert.Equal(accepted, new SimpleTagsProvider().CheckCapabilityTagsConditions(app, licenceTags.Split('^')));
    }

    /// <summary>
    /// A Switch platform, or "Nintendo Switch" as the platform version, needs NINTENDO among the
    /// licence tags. Other platforms pass without it.
    /// </summary>
    [Theory]
    [InlineData("Switch", "unknown", "", false)]
    [InlineData("Switch", "unknown", "NINTENDO", true)]
    [InlineData("Android", "Nintendo Switch", "", false)]
    [InlineData("Android", "13", "", true)]
    public void SwitchAppsNeedTheNintendoTag(string platform, string version, string licenceTags, bool accepted)
    {
        var app = new AppWebSocketHandler();
        app.Init(null, new AppDetails(platform: platform, platformVersion: version, appId: "a"));
        Assert.Equal(accepted, new SimpleTagsProvider().CheckPlatformConditions(app, licenceTags.Split('^')));
    }

    /// <summary>
    /// SDK, unknown and xmcp drivers occupy apps. Desktop, desktop_live and MCP_agent do not.
    /// </summary>
    [Theory]
    [InlineData("SDK", true)]
    [InlineData("unknown", true)]
    [InlineData("xmcp", true)]
    [InlineData("Desktop", false)]
    [InlineData("desktop_live", false)]
    [InlineData("MCP_agent", false)]
    public void OnlyTestDriversOccupyApps(string driverType, bool occupies)
    {
        Assert.Equal(occupies, WebSockerHandlerLocal.IsTestDriver(driverType));
    }
}

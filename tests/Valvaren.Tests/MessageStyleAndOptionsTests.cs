/*
 * Tests the pure rules behind message style, colour text, options loading, social handles and
 * service status. MochaMessageFormatting.FromOptions merges the newer separate font fields with
 * the older free-text description, then clamps the size and normalizes the colour.
 * MochaSocialHandleCatalog turns handles into one URL per known provider.
 * MochaServiceStatusPresentation maps status keys to labels and icons, falling back to one default
 * key.
 */
using System.Text.Json;
using Valvaren.Client.Windows;
using Valvaren.Protocol;

namespace Valvaren.Tests;

public class MessageStyleAndOptionsTests
{
    /// <summary>
    /// Flattens a style into a tuple, so one Assert.Equal checks every visible field together.
    /// </summary>
    private static (string, double, bool, bool, bool, string) Plain(MochaMessageStyle s) =>
        (s.FontFamilyName, s.FontSizePoints, s.Bold, s.Italic, s.Underline, s.ColorHex);

    [Fact]
    public void FromOptionsPrefersNewerFieldsAndFillsGapsFromTheLegacyDescription()
    {
        var options = new MochaClientOptions
        {
            MessageFontDescription = "Tahoma, 12 pt, Italic, Underline",
            MessageFontFamily = " Arial ",
            MessageFontSizePoints = 10.5,
            MessageFontBold = true,
            MessageTextColor = "c03"
        };
        // The separate fields win: " Arial " is trimmed, and the size and bold are taken as set.
        // Italic and underline, with no field set here, come from the description. "c03" doubles
        // each digit into "#CC0033".
        Assert.Equal(("Arial", 10.5, true, true, true, "#CC0033"), Plain(MochaMessageFormatting.FromOptions(options)));

        options.MessageFontFamily = "";
        options.MessageFontSizePoints = 0;
        options.MessageTextColor = "";
        // A blank family, a zero size and a blank colour fall back to the description's Tahoma at
        // 12 pt. Bold stays true from its field. The colour becomes "#000000".
        Assert.Equal(("Tahoma", 12d, true, true, true, "#000000"), Plain(MochaMessageFormatting.FromOptions(options)));
        // Dips are points × 96 / 72, so 12 pt gives 16.
        Assert.Equal(12d * 96 / 72, MochaMessageFormatting.FromOptions(options).FontSizeDip, 6);

        options.MessageFontDescription = "";
        // With neither the field nor the description naming a family, the default style's family
        // is used.
        Assert.Equal(MochaMessageStyle.Default.FontFamilyName, MochaMessageFormatting.FromOptions(options).FontFamilyName);
        options.MessageFontSizePoints = 4;
        // The size is clamped to the range 6–72 points: 4 gives 6, and 96 gives 72.
        Assert.Equal(6d, MochaMessageFormatting.FromOptions(options).FontSizePoints);
        options.MessageFontSizePoints = 96;
        Assert.Equal(72d, MochaMessageFormatting.FromOptions(options).FontSizePoints);
    }

    [Fact]
    public void DefaultStyleMatchesTheOptionDefaults()
    {
        var options = new MochaClientOptions();
        Assert.Equal(MochaMessageStyle.Default, MochaMessageFormatting.FromOptions(options));
    }

    [Theory]
    [InlineData("#1a2", "#11AA22")]
    [InlineData("ff8800", "#FF8800")]
    [InlineData(" #abcdef ", "#ABCDEF")]
    [InlineData("#12345", "#000000")]
    [InlineData("   ", "#000000")]
    public void NormalizeColorHexGivesUpperCaseSixDigitForm(string? input, string expected)
    {
        // Whitespace is trimmed, "#" is added, three digits are doubled and hex is upper-cased. A
        // five-digit value or a blank one gives "#000000".
        Assert.Equal(expected, MochaMessageFormatting.NormalizeColorHex(input));
    }

    [Fact]
    public void SavedContactGroupsUnderKeysDifferingInCaseAreOneKeyWithTheirGroupsMerged()
    {
        // Load's Sanitize starts from this copy of the saved file; its font rules need WPF, which
        // does not run here.
        var loaded = JsonSerializer.Deserialize<MochaClientOptions>(
            """{"DisplayName":"Ann","ContactGroups":{"bob@x":["Chess"],"BOB@x":["Family"]}}""")!.Clone();

        Assert.Equal("Ann", loaded.DisplayName);
        // "bob@x" and "BOB@x" become one entry, and its groups join in file order.
        Assert.Equal(["Chess", "Family"], Assert.Single(loaded.ContactGroups).Value);
    }

    [Fact]
    public void PublishedHandlesBuildOneUrlPerProviderInCatalogOrder()
    {
        var options = new MochaClientOptions
        {
            XboxLiveHandle = "Gamer Tag",
            YouTubeHandle = " @@mocha ",
            DiscordHandle = "https://discord.com/users/42",
            InstagramHandle = "@/",
            TikTokHandle = "ftp://example.test/me"
        };

        var handles = MochaSocialHandleCatalog.BuildPublishedHandles(options);

        // Entries follow the catalog's order rather than the order of the options. " @@mocha " is
        // trimmed and its URL keeps a single "@". An absolute https handle is used as the URL. The
        // ftp text is percent-encoded into a profile path. The space in "Gamer Tag" becomes %20.
        // "@/" yields no entry.
        Assert.Equal(
            [
                new SocialHandleEntry("youtube", "YouTube", "@@mocha", "https://www.youtube.com/@mocha"),
                new SocialHandleEntry("discord", "Discord", "https://discord.com/users/42", "https://discord.com/users/42"),
                new SocialHandleEntry("tiktok", "TikTok", "ftp://example.test/me", "https://www.tiktok.com/@ftp%3A%2F%2Fexample.test%2Fme"),
                new SocialHandleEntry("xboxlive", "Xbox Live", "Gamer Tag", "https://www.xbox.com/en-US/play/user/Gamer%20Tag")
            ],
            handles);
    }

    [Fact]
    public void NormalizeKeepsTheFirstEntryPerProviderAndStoredAbsoluteUrls()
    {
        // " Xbox Live " is matched to "xboxlive" and takes the catalog's display name. The later
        // duplicate is dropped. For "Instagram", the display name "Insta" is kept but the URL is
        // rebuilt from "@pic". The unknown provider, the blank handle and the null entry are all
        // dropped.
        var normalized = MochaSocialHandleCatalog.Normalize(
        [
            new SocialHandleEntry(" Xbox Live ", "", "gt", "https://example.test/custom"),
            new SocialHandleEntry("xboxlive", "Xbox", "other", ""),
            new SocialHandleEntry("Instagram", "Insta", "@pic", "javascript:alert(1)"),
            new SocialHandleEntry("myspace", "", "tom", ""),
            new SocialHandleEntry("discord", "", " ", ""),
            null!
        ]);

        Assert.Equal(
            [
                new SocialHandleEntry("xboxlive", "Xbox Live", "gt", "https://example.test/custom"),
                new SocialHandleEntry("instagram", "Insta", "@pic", "https://www.instagram.com/pic/")
            ],
            normalized);
        // A null list gives an empty result.
        Assert.Empty(MochaSocialHandleCatalog.Normalize(null));
    }

    [Fact]
    public void ServiceStatusFallsBackToAllSystemsGoAndKeysMatchTheOptions()
    {
        // Keys are trimmed and lower-cased. The unknown "outage" falls back to "allsystemsgo".
        // Labels are found regardless of case. A null key gets the default key's icon.
        Assert.Equal("maintenance", MochaServiceStatusPresentation.Normalize(" Maintenance "));
        Assert.Equal("allsystemsgo", MochaServiceStatusPresentation.Normalize("outage"));
        Assert.Equal("Minor Difficulties", MochaServiceStatusPresentation.GetLabel("MINORDIFFICULTIES"));
        Assert.Equal("icon_allsystemsgo.gif", Path.GetFileName(MochaServiceStatusPresentation.GetIconPath(null)));
        // Every offered option's key normalizes to itself and maps back to its own label.
        Assert.All(MochaServiceStatusPresentation.Options, option =>
        {
            Assert.Equal(option.Key, MochaServiceStatusPresentation.Normalize(option.Key));
            Assert.Equal(option.Label, MochaServiceStatusPresentation.GetLabel(option.Key));
        });
    }
}

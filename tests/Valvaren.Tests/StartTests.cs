/*
 * Checks the startup helpers of the Windows client: argument parsing, building the roster from a
 * login response, legal-notice and update decisions, the contact-list file format, the pack file
 * association command, merging dialog results and switching accounts. Most tests call static
 * helpers with hand-built inputs and compare the results. The legal-notice test is ordered: each
 * Record call changes the shared options object, and the next Decide call reads it. The
 * association test also sets a static property before it builds the command.
 */
using System.IO;
using System.Text.RegularExpressions;
using Valvaren.Client.Windows;
using Valvaren.Protocol;

namespace Valvaren.Tests;

public class StartTests
{
    [Fact]
    public void StartupArgumentsDefaultToThePassportHostAndRefuseBadAddresses()
    {
        // With no arguments the passport host and server host are the same name, and the server
        // port falls back to 1863.
        Assert.Equal(new MochaStartupArguments("https://passport.example", "passport.example", 1863), MochaStartupArguments.Parse([]));
        // The trailing slash is dropped from the passport URL, a bare path becomes the opened
        // file, and "host:port" is split into host and port.
        Assert.Equal(new MochaStartupArguments("https://localhost:5001", "localhost", 9000, @"C:\Packs\Aqua.mep"),
            MochaStartupArguments.Parse(["--passport", "https://localhost:5001/", @"C:\Packs\Aqua.mep", "--server", "localhost:9000"]));
        // A bracketed IPv6 host without a port loses its brackets and keeps the default port 1863.
        Assert.Equal(("::1", 1863), (MochaStartupArguments.Parse(["--server", "[::1]"]).ServerHost, MochaStartupArguments.Parse(["--server", "[::1]"]).ServerPort));
        Assert.Equal("::1", MochaStartupArguments.Parse(["--server", "[::1]:1864"]).ServerHost);
        // A plain http passport address is refused, as is a port that is not a number.
        Assert.Throws<ArgumentException>(() => MochaStartupArguments.Parse(["--passport", "http://passport.example"]));
        Assert.Throws<ArgumentException>(() => MochaStartupArguments.Parse(["--server", "localhost:port"]));
    }

    [Fact]
    public void RosterFromLoginMarksBlockedContactsAndNormalizesStatusAndHandles()
    {
        // "A" differs from "a" only by case, "b" has a blank status and is named in the login's
        // list after the entries, and "c" has its flag set.
        var login = new PassportMessengerLoginResponse(true, "me", "me@x", "Me", "token", "refresh",
        [
            new ContactListEntry("a", "a@x", "A", "", false, "nln", "", [new SocialHandleEntry("Xbox Live", "", "@gamer", "")]),
            new ContactListEntry("A", "dup@x", "Dup", "", false, "NLN", ""),
            new ContactListEntry("b", "b@x", "B", "", false, " ", ""),
            new ContactListEntry("c", "c@x", "C", "", true, "AWY", "")
        ], ["b"], [], "");

        // "C" matches "c" only by ignoring case, and "zzz" matches no contact.
        var roster = MochaRoster.FromLogin(login, ["C", "zzz"]);

        // The duplicate in case only yields no second contact, and the unknown id adds none.
        Assert.Equal(["a", "b", "c"], roster.Select(contact => contact.UserId));
        // The lower-case status is upper-cased and the blank one becomes "FLN".
        Assert.Equal(["NLN", "FLN", "AWY"], roster.Select(contact => contact.Status));
        Assert.Equal([false, true, true], roster.Select(contact => contact.IsBlocked));
        // "Xbox Live" becomes the key "xboxlive", and the leading "@" is dropped from the handle
        // in the profile URL.
        Assert.Equal(("xboxlive", "https://www.xbox.com/en-US/play/user/gamer"), (roster[0].SocialHandles![0].ProviderKey, roster[0].SocialHandles![0].ProfileUrl));
    }

    [Fact]
    public void LegalNoticesAskOncePerRevisionAndRememberAnUpcomingAcceptance()
    {
        var options = new MochaClientOptions();
        var current = Documents("1", "eula one", null, null);
        // Fresh options have no recorded revision, so the current EULA is shown.
        Assert.Equal(MochaLegalNoticeAction.ShowCurrent, MochaLegalNotices.Decide(current, options));
        MochaLegalNotices.RecordCurrent(options, current);
        Assert.Equal(MochaLegalNoticeAction.None, MochaLegalNotices.Decide(current, options));

        var scheduled = Documents("1", "eula one", "2", "eula two");
        // An announced revision 2 is offered as upcoming even though revision 1 is already
        // recorded.
        Assert.Equal(MochaLegalNoticeAction.ShowUpcoming, MochaLegalNotices.Decide(scheduled, options));
        MochaLegalNotices.RecordUpcoming(options, scheduled, accepted: false);
        Assert.Equal(MochaLegalNoticeAction.None, MochaLegalNotices.Decide(scheduled, options));
        // Later only postponed it: once in effect it is asked again, unless it was accepted ahead.
        Assert.Equal(MochaLegalNoticeAction.ShowCurrent, MochaLegalNotices.Decide(Documents("2", "eula two", null, null), options));
        MochaLegalNotices.RecordUpcoming(options, scheduled, accepted: true);
        // Accepting ahead makes the now-current revision be recorded quietly instead of shown.
        Assert.Equal(MochaLegalNoticeAction.RecordCurrent, MochaLegalNotices.Decide(Documents("2", "eula two", null, null), options));
        // The same revision number with changed text is shown again, so the earlier acceptance did
        // not rest on the number alone.
        Assert.Equal(MochaLegalNoticeAction.ShowCurrent, MochaLegalNotices.Decide(Documents("2", "eula two, amended", null, null), options));
    }

    [Fact]
    public void UpdateDecisionsNeverLetAMandatoryUpdatePass()
    {
        Assert.Equal(MochaUpdateAction.Install, MochaUpdateRules.Decide(UpdatePromptDecision.InstallNow, mandatory: true));
        // A mandatory update with no answer leads to Exit, while the same answer on an optional
        // update leads to None.
        Assert.Equal(MochaUpdateAction.Exit, MochaUpdateRules.Decide(UpdatePromptDecision.None, mandatory: true));
        Assert.Equal(MochaUpdateAction.Defer, MochaUpdateRules.Decide(UpdatePromptDecision.Defer, mandatory: false));
        Assert.Equal(MochaUpdateAction.None, MochaUpdateRules.Decide(UpdatePromptDecision.None, mandatory: false));
    }

    [Fact]
    public void ContactListFileRoundTripsGroupsAndRefusesOtherFiles()
    {
        var saved = new MochaClientOptions { ContactCategoryNames = ["Family", "Chess"] };
        saved.ContactGroups["ann@x"] = ["Chess"];
        // Bob has an empty nickname, and only Ann is in a group.
        var json = MochaContactListFile.Write([("ann@x", "Ann", "Annie"), ("bob@x", "Bob", "")], saved);

        var imported = new MochaClientOptions();
        Assert.Equal(["ann@x", "bob@x"], MochaContactListFile.Read(json, imported));
        // The group is found under the upper-cased address, so lookups here ignore case.
        Assert.Equal(["Chess"], imported.ContactGroups["ANN@X"]);
        Assert.Contains("Chess", imported.ContactCategoryNames);
        Assert.Throws<InvalidDataException>(() => MochaContactListFile.Read("""{"Format":"Other","Version":1}""", imported));
        // This replacement only works if the writer puts a space after the colon.
        Assert.Throws<InvalidDataException>(() => MochaContactListFile.Read(json.Replace("\"Version\": 1", "\"Version\": 2"), imported));
    }

    [Fact]
    public void PackAssociationStartsTheProgramWithTheRunKeysServiceAddresses()
    {
        var startup = MochaStartupArguments.Parse(["--passport", "https://localhost:5001", "--server", "localhost:9000"]);
        MochaEmoticonPackAssociation.ServiceArguments = startup.ServiceArguments;
        // "%1" is where the shell puts the opened file's path.
        var command = MochaEmoticonPackAssociation.BuildOpenCommand().Replace("%1", @"C:\Packs\Aqua.mep");

        // Each token is either a quoted run or a run of non-spaces, with the quotes then stripped;
        // Skip(1) drops the program path.
        var args = Regex.Matches(command, "\"[^\"]*\"|\\S+").Select(match => match.Value.Trim('"')).Skip(1).ToList();
        Assert.Equal(startup with { OpenedFilePath = @"C:\Packs\Aqua.mep" }, MochaStartupArguments.Parse(args));
    }

    [Fact]
    public void ADialogsResultTakesOnlyItsChangesAndKeepsWhatChangedWhileItWasOpen()
    {
        // The trailing space in the name is kept, which shows the merge does not trim it.
        var options = new MochaClientOptions { DisplayName = "Ann " };
        var opened = options.Clone();
        var saved = opened.Clone();
        saved.PreferredCameraName = "Camera";
        // The alert entry and the pack key stand for changes made while the dialog was open.
        options.AlertHistory.Insert(0, new MochaAlertHistoryEntry("1", "online", "Bob", "Bob", "Bob has just signed in.", 1));
        options.ActiveEmoticonPackSourceKey = "file:Aqua.mep";

        options.MergeChanges(opened, saved);

        // Only the camera differs between opened and saved, so it is the only value taken from the
        // dialog.
        Assert.Equal(("Camera", "file:Aqua.mep", "Ann "), (options.PreferredCameraName, options.ActiveEmoticonPackSourceKey, options.DisplayName));
        Assert.Equal("1", Assert.Single(options.AlertHistory).EntryId);
    }

    [Fact]
    public void SignInOfAnotherAccountStartsFromItsOwnNameAndPublishesNoneOfThePreviousProfile()
    {
        var options = new MochaClientOptions { ProfileUsername = "ann@x", DisplayName = "Ann", PersonalMessage = "At the beach", XboxLiveHandle = "gamer" };

        // A different account returns false, takes the given name and clears the message.
        Assert.False(options.TakeProfileFor("bob@x", "Bob"));
        Assert.Equal(("Bob", ""), (options.DisplayName, options.PersonalMessage));
        // Ann's Xbox handle is not published for Bob.
        Assert.Empty(MochaSocialHandleCatalog.BuildPublishedHandles(options));
        options.PersonalMessage = "Home";
        var reloaded = options.Clone();
        // The same account in different case returns true and keeps the stored "Bob" rather than
        // "Robert".
        Assert.True(reloaded.TakeProfileFor("BOB@X", "Robert"));
        Assert.Equal(("Bob", "Home"), (reloaded.DisplayName, reloaded.PersonalMessage));
    }

    /// <summary>
    /// Only the current and scheduled EULA revisions and texts vary; the notice and privacy values
    /// are fixed.
    /// </summary>
    private static MessengerLegalDocumentsResponse Documents(string eulaRevision, string eulaText, string? scheduledRevision, string? scheduledText) =>
        new(true, "notice", eulaRevision, eulaText, null, "p1", "privacy", null, null, null, null, scheduledRevision, scheduledText, null, null, null, null);
}

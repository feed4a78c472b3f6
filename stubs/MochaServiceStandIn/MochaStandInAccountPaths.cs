// The stand-in's Passport paths for a signed-in user (bearer session token): profile with social
// handles, the reverse contact list, the legal documents and their acknowledgement, and the
// service status board. Legal texts come from the --legal folder (eula.txt, privacy.txt and their
// upcoming-*.txt revisions); without one there are none.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Valvaren.Protocol;

namespace Valvaren.StandIn;

internal static class MochaStandInAccountPaths
{
    public static void Map(WebApplication passport, MochaStandInState state, string? legalDirectory)
    {
        passport.MapPost("/api/messenger/profile", (HttpContext context, MochaStandInProfile profile) => WithUser(context, state, user =>
        {
            user.DisplayName = string.IsNullOrWhiteSpace(profile.DisplayName) ? user.DisplayName : profile.DisplayName.Trim();
            user.PersonalMessage = profile.PersonalMessage?.Trim() ?? string.Empty;
            user.SocialHandles = profile.SocialHandles ?? [];
            return Results.Ok(new { success = true });
        }));
        passport.MapGet("/api/messenger/privacy/viewers", (HttpContext context) => WithUser(context, state, user =>
            Results.Ok(new PrivacyViewersResponse(
                true,
                state.Users.Values.Where(other => other.ContactIds.Contains(user.UserId))
                    .Select(other => new PrivacyViewerEntry(other.UserId, other.Username, other.DisplayName)).ToList(),
                string.Empty))));
        passport.MapGet("/api/messenger/legal", (HttpContext context) => WithUser(context, state, user =>
            Results.Ok(new MessengerLegalStatusResponse(true, ReadLegalDocuments(legalDirectory), user.AcceptedEulaRevision, user.AcceptedPrivacyPolicyRevision))));
        passport.MapPost("/api/messenger/legal/acknowledge", (HttpContext context, MochaStandInLegalAcknowledgement acknowledgement) => WithUser(context, state, user =>
        {
            user.AcceptedEulaRevision = acknowledgement.EulaRevision ?? user.AcceptedEulaRevision;
            user.AcceptedPrivacyPolicyRevision = acknowledgement.PrivacyPolicyRevision ?? user.AcceptedPrivacyPolicyRevision;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Results.Ok(new MessengerLegalAcknowledgeResponse(true, user.AcceptedEulaRevision, user.AcceptedPrivacyPolicyRevision, now, now));
        }));
        passport.MapGet("/api/service-status", (HttpContext context) => WithUser(context, state, _ =>
        {
            var online = state.Users.Values.Count(user => user.Notification is not null);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Results.Ok(new ServiceStatusBoardResponse(
                true,
                new ServiceStatusBoard("allsystemsgo", $"{online} of {state.Users.Count} users are signed in.", now,
                [
                    new ServiceStatusServiceEntry("passport", "Mocha Passport", "allsystemsgo", null),
                    new ServiceStatusServiceEntry("messenger", "Mocha Messenger Service", "allsystemsgo", null)
                ], []),
                string.Empty,
                string.Empty));
        }));
    }

    private static IResult WithUser(HttpContext context, MochaStandInState state, Func<MochaStandInUser, IResult> answer)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        lock (state.Gate)
        {
            return authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                   && state.SessionTokens.TryGetValue(authorization["Bearer ".Length..], out var userId)
                ? answer(state.Users[userId])
                : Results.Unauthorized();
        }
    }

    /// <summary>
    /// A revision is named by the start of its text's SHA-256, so an edited file is a new revision.
    /// </summary>
    private static MessengerLegalDocumentsResponse ReadLegalDocuments(string? directory)
    {
        string? Read(string name) => directory is not null && File.Exists(Path.Combine(directory, name)) ? File.ReadAllText(Path.Combine(directory, name)) : null;
        string? Revision(string? text) => text is null ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12];
        var (eula, privacy, upcomingEula, upcomingPrivacy) = (Read("eula.txt"), Read("privacy.txt"), Read("upcoming-eula.txt"), Read("upcoming-privacy.txt"));
        var upcomingNotice = upcomingEula is null && upcomingPrivacy is null ? null : "The Mocha Messenger legal terms are changing.";
        return new MessengerLegalDocumentsResponse(
            true, "The Mocha Messenger legal terms.", Revision(eula), eula, null, Revision(privacy), privacy, null, null, null,
            upcomingNotice, Revision(upcomingEula), upcomingEula, null, Revision(upcomingPrivacy), upcomingPrivacy, null);
    }
}

internal sealed record MochaStandInProfile(string? DisplayName, string? PersonalMessage, List<SocialHandleEntry>? SocialHandles);

internal sealed record MochaStandInLegalAcknowledgement(string? EulaRevision, string? PrivacyPolicyRevision);

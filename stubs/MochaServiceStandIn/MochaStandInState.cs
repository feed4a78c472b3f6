// The stand-in's state, all in memory: users, their contacts, profile and presence, Passport sessions,
// conversation sessions with their participants and tickets, and the media relay members.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Valvaren.Protocol;

namespace Valvaren.StandIn;

internal sealed class MochaStandInUser(string userId, string username, string displayName, byte[] passwordSalt, byte[] passwordHash)
{
    public string UserId { get; } = userId;
    public string Username { get; } = username;
    public string DisplayName { get; set; } = displayName;
    public string PersonalMessage { get; set; } = string.Empty;
    public IReadOnlyList<SocialHandleEntry> SocialHandles { get; set; } = [];
    public string AcceptedEulaRevision { get; set; } = string.Empty;
    public string AcceptedPrivacyPolicyRevision { get; set; } = string.Empty;
    public byte[] PasswordSalt { get; } = passwordSalt;
    public byte[] PasswordHash { get; } = passwordHash;
    public HashSet<string> ContactIds { get; } = [];
    public string Status { get; set; } = "FLN";
    public MochaStandInConnection? Notification { get; set; }

    /// <summary>
    /// What others see: hidden reads as offline.
    /// </summary>
    public string VisibleStatus => Notification is null || Status == "HDN" ? "FLN" : Status;
}

internal sealed class MochaStandInSession(string sessionId)
{
    public string SessionId { get; } = sessionId;
    public Dictionary<string, string> JoinTickets { get; } = [];
    public Dictionary<string, string> MediaTickets { get; } = [];
    public List<MochaStandInConnection> Participants { get; } = [];
    public List<MochaStandInConnection> Companions { get; } = [];
    public Dictionary<IPEndPoint, (string UserId, string Channel)> UdpMembers { get; } = [];
    // Per user and channel over both transports and reconnects, so a receiver never sees them restart.
    public Dictionary<(string UserId, string Channel), int> LastMediaSequenceNumbers { get; } = [];

    public string IssueJoinTicket(string userId)
    {
        var ticket = MochaStandInState.NewSecret();
        JoinTickets[ticket] = userId;
        return ticket;
    }
}

internal sealed class MochaStandInState
{
    public object Gate { get; } = new();
    public Dictionary<string, MochaStandInUser> Users { get; } = [];
    public Dictionary<string, string> SessionTokens { get; } = [];
    public Dictionary<string, MochaStandInSession> Sessions { get; } = [];

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public MochaStandInUser? FindByUsername(string username)
        => Users.Values.FirstOrDefault(user => string.Equals(user.Username, username, StringComparison.OrdinalIgnoreCase));

    public MochaStandInUser AddUser(string username, string password, string displayName)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var user = new MochaStandInUser(Guid.NewGuid().ToString("N"), username, displayName, salt, HashPassword(password, salt));
        Users[user.UserId] = user;
        return user;
    }

    public static bool CheckPassword(MochaStandInUser user, string password)
        => CryptographicOperations.FixedTimeEquals(HashPassword(password, user.PasswordSalt), user.PasswordHash);

    public ContactListEntry ToContact(MochaStandInUser user)
        => new(user.UserId, user.Username, user.DisplayName, string.Empty, false, user.VisibleStatus, user.PersonalMessage, user.SocialHandles);

    /// <summary>
    /// The online users who list this user as a contact; they hear of its presence.
    /// </summary>
    public IEnumerable<MochaStandInConnection> Watchers(MochaStandInUser user)
        => Users.Values
            .Where(other => other.ContactIds.Contains(user.UserId) && other.Notification is not null)
            .Select(other => other.Notification!)
            .ToList();

    private static byte[] HashPassword(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10_000, HashAlgorithmName.SHA256, 32);
}

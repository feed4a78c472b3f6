/*
 * Bundles the admin panel's operations as asynchronous delegates, so the code supplying them
 * decides how each call is carried out. Every property is `required` and `init`-only. An instance
 * therefore can't be created without supplying all of them, and none can be replaced afterwards.
 * The delegate parameters are positional and unnamed. What each string or bool means is fixed only
 * by the supplier. User operations resolve to an updated `AdminUserSummary`, and several actions
 * resolve to a plain string.
 */
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

public sealed class AdminPanelServices
{
    public required Func<string, Task<IReadOnlyList<AdminUserSummary>>> SearchUsersAsync { get; init; }
    public required Func<string, bool, Task<AdminUserSummary>> SetAdministratorStateAsync { get; init; }
    /// <summary>
    /// The nullable int and string parameters let callers pass null for those values.
    /// </summary>
    public required Func<string, bool, int?, string?, Task<AdminUserSummary>> SetBanStateAsync { get; init; }
    public required Func<string, Task<AdminUserSummary>> ClearBanStateAsync { get; init; }
    public required Func<string, string, string, bool, Task<AdminUserSummary>> CreateUserAsync { get; init; }
    public required Func<string, Task<string>> DeleteUserAsync { get; init; }
    public required Func<Task<IReadOnlyList<AdminLiveUserSummary>>> GetOnlineUsersAsync { get; init; }
    public required Func<string, string, Task<string>> KickUserAsync { get; init; }
    public required Func<Task<IReadOnlyList<AdminConversationSessionSummary>>> GetConversationSessionsAsync { get; init; }
    public required Func<string, Task<string>> CloseConversationAsync { get; init; }
    public required Func<string, string, Task<string>> RemoveConversationParticipantAsync { get; init; }
    public required Func<string, Task<string>> SendAnnouncementAsync { get; init; }
    public required Func<Task<ServiceStatusBoard>> GetServiceStatusBoardAsync { get; init; }
    /// <summary>
    /// This setter and the legal-state setter follow a get-then-save pattern, where saving resolves
    /// to the resulting state object rather than nothing.
    /// </summary>
    public required Func<ServiceStatusBoard, Task<ServiceStatusBoard>> SaveServiceStatusBoardAsync { get; init; }
    public required Func<Task<string>> RefreshServiceStatusDiscordAsync { get; init; }
    public required Func<Task<MessengerLegalPublicationState>> GetMessengerLegalStateAsync { get; init; }
    public required Func<MessengerLegalPublicationState, Task<MessengerLegalPublicationState>> SaveMessengerLegalStateAsync { get; init; }
}

using System.Collections.Generic;

namespace Valvaren.Protocol;

/// <summary>Payload com os dados de um contacto.</summary>
public sealed record ContactPayload(
    string DisplayName,
    string Alias,
    bool IsBlocked,
    string Status,
    string PersonalMessage,
    IReadOnlyList<SocialHandleEntry>? SocialHandles = null);

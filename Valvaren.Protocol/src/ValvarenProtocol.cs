/*
 * Defines immutable positional records for protocol responses. Each response pairs a Success flag
 * and a payload (a status board, a pack list, a link list or a single link) with Error and Message
 * strings. The summary records describe emoticon packs and external integration links.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Valvaren.Protocol;

public sealed record ServiceStatusBoardResponse(
    bool Success,
    ServiceStatusBoard Board,
    string Error,
    string Message);

/// <summary>
/// Only Description has a default (null), so callers may leave it out.
/// </summary>
public sealed record OfficialEmoticonPackSummary(
    string PackId,
    string Name,
    string Author,
    string Version,
    string PackageFileName,
    string PackageUrl,
    long PackageSizeBytes,
    string Description = null);

public sealed record OfficialEmoticonPackCatalogResponse(
    bool Success,
    IReadOnlyList<OfficialEmoticonPackSummary> Packs,
    string Error,
    string Message);

/// <summary>
/// Both timestamps are Unix seconds held as long.
/// </summary>
public sealed record IntegrationLinkSummary(
    string ProviderKey,
    string ProviderDisplayName,
    string ExternalUserId,
    string ExternalUsername,
    long LinkedUnixSeconds,
    long UpdatedUnixSeconds);

public sealed record IntegrationLinkQueryResponse(
    bool Success,
    IReadOnlyList<IntegrationLinkSummary> Links,
    string Error,
    string Message);

/// <summary>
/// Carries one link, where the query response carries a list.
/// </summary>
public sealed record IntegrationLinkResponse(
    bool Success,
    IntegrationLinkSummary Link,
    string Error,
    string Message);

/*
 * Immutable records describe a published build and a build proposed with a priority, urgency
 * reason and notice.
 */
using System;

namespace Zenvodor;

public record Release(
    long BuildNo,
    string DisplayVersion,
    string Summary,
    Notes ReleaseNotes,
    Compatibility Compatibility,
    string ManifestSha256,
    DateTime PublishedUtc,
    Package[] Packages,
    Role[] Roles,
    bool StableVisible);

/// <summary>
/// Points to its build only by number.
/// </summary>
public record Candidate(
    long BuildNo,
    string Priority,
    string UrgencyReason,
    Guid NoticeId,
    DateTime NoticeCreatedUtc);

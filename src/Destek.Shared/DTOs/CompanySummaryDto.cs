/*
 * Immutable company summary with user counts and the admin names joined in one string.
 */
using System;

namespace Destek.Shared;

public record CompanySummaryDto(
    int Id,
    string Name,
    bool IsActive,
    DateTime CreatedAt,
    int UserCount,
    int ActiveUserCount,
    string AdminNames
);

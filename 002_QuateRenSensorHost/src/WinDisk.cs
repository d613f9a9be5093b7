/*
 * Holds one disk's reported properties in an immutable positional record; every value is nullable,
 * so missing data stays null rather than zero.
 */
using System.Collections.Generic;

namespace QuateRen.SensorHost;

/// <summary>
/// Only the first eight parameters are required, and the rest default to null. Record equality
/// compares the list properties with their own Equals, which for ordinary lists and arrays means by
/// reference.
/// </summary>
public sealed record WinDisk(
    int? DiskNumber,
    string? Name,
    IReadOnlyList<string>? Letters,
    double? UsedSpacePercent,
    string? WindowsHealthState,
    string? BusType,
    string? MediaType,
    double? TotalSpaceGB,
    string? SerialNumber = null,
    string? PhysicalLocation = null,
    IReadOnlyList<string>? ProvenMemberSerialNumbers = null,
    IReadOnlyList<SmartMember>? ProvenMembers = null,
    string? MemberMappingState = null,
    string? MemberMappingReason = null,
    IReadOnlyList<SmartMember>? UnassignedPhysicalMembers = null,
    double? FreeSpaceGB = null);

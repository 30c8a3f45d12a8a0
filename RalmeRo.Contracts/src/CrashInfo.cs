/*
 * Immutable positional record holding four crash fields, compared by value.
 */
namespace RalmeRo.Contracts;

public sealed record CrashInfo(string Process, string Kind, string Where, long TimeMs);

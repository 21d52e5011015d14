namespace ZalvaDex.Core.Services;

/// <summary>Time anchors of a session for the recoil analysis: its start and, when known, its match's start.</summary>
public sealed record AnchorContext(DateTime SessionStart, DateTime? MatchStartUtc);

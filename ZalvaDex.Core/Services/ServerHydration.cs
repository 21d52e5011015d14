/*
 * Installs a weapon timeline onto a session that has none with switches, then recomputes the
 * recoil-control analysis from the session's mouse data.
 */
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

public static class ServerHydration
{
    /// <summary>
    /// Returns true only when the timeline was installed and has switches. An existing timeline
    /// with switches is kept, and an empty incoming timeline is stored but skips the analysis.
    /// </summary>
    public static bool ApplyWeaponTimeline(SessionData session, WeaponTimeline? timeline)
    {
        if (session.Weapons?.Switches is { Count: > 0 })
            return false;
        if (timeline == null)
            return false;

        session.Weapons = timeline;

        if (timeline.Switches.Count == 0)
            return false;

        SuspiciousRecoilControlAnalyzer.Compute(
            session.MouseBursts,
            session.Weapons,
            new AnchorContext(session.SessionStart, session.MatchStartUtc),
            session.MouseAnomalies,
            session.MouseConfig,
            ProfileExtractor.ExtractAnalysisCvars(session));
        return true;
    }
}

namespace ZalvaDex.Core.Models;

/// <summary>
/// One weapon equip/deploy event.
/// </summary>
public class WeaponSwitchEvent
{
    public int WeaponId { get; set; }

    public long TimestampMs { get; set; }

    public DateTime IngestedAtUtc { get; set; }

    /// <summary>
    /// Null means the client gave no fire time, and EffectiveUtc falls back to ingest time.
    /// </summary>
    public DateTime? FiredAtUtc { get; set; }

    /// <summary>Effective time: client-claimed when present, otherwise
    /// <see cref="IngestedAtUtc"/>.</summary>
    public DateTime EffectiveUtc => FiredAtUtc ?? IngestedAtUtc;
}

/// <summary>One weapon hit event.</summary>
public class WeaponHitEvent
{
    public int WeaponId { get; set; }

    public long TimestampMs { get; set; }

    public DateTime IngestedAtUtc { get; set; }

    public DateTime? FiredAtUtc { get; set; }

    /// <summary>Effective time: client-claimed when present, else ingest time.</summary>
    public DateTime EffectiveUtc => FiredAtUtc ?? IngestedAtUtc;

    public string VictimSteamId { get; set; } = "";
    public int Damage { get; set; }

    public int HitPlace { get; set; }
    public bool TeamAttack { get; set; }
}

/// <summary>
/// Per-match weapon timeline assembled from equip and hit events.
/// </summary>
public class WeaponTimeline
{
    /// <summary>
    /// Sorted in place by WeaponEquippedAt; callers holding this list see the reordering.
    /// </summary>
    public List<WeaponSwitchEvent> Switches { get; set; } = new();
    public List<WeaponHitEvent> Hits { get; set; } = new();

    /// <summary>
    /// Weapon held at <paramref name="t"/> — the latest switch with
    /// <c>EffectiveUtc &lt;= t</c> — or <c>null</c> when no switch precedes <paramref name="t"/>.
    /// </summary>
    public int? WeaponEquippedAt(DateTime t)
    {
        if (Switches.Count == 0) return null;
        // Binary search needs ascending EffectiveUtc; unsorted input is sorted in place first.
        EnsureSwitchesSorted();

        var lo = 0;
        var hi = Switches.Count - 1;
        var best = -1;
        while (lo <= hi)
        {
            // Unsigned right shift keeps the midpoint non-negative even if lo + hi overflows int.
            var mid = (lo + hi) >>> 1;
            // Ties resolve to the last matching switch because lo keeps moving right on equality.
            if (Switches[mid].EffectiveUtc <= t)
            {
                best = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        // Example: switches at 10s and 20s; t = 15s gives the first weapon, t = 5s gives null.
        return best < 0 ? null : Switches[best].WeaponId;
    }

    /// <summary>
    /// Scans once and sorts only on the first out-of-order pair, so already-sorted lists cost one
    /// linear pass and are not reordered.
    /// </summary>
    private void EnsureSwitchesSorted()
    {
        for (var i = 1; i < Switches.Count; i++)
        {
            if (Switches[i - 1].EffectiveUtc > Switches[i].EffectiveUtc)
            {
                // List.Sort is unstable, so switches with equal EffectiveUtc may swap, which
                // changes which one WeaponEquippedAt returns.
                Switches.Sort((a, b) => a.EffectiveUtc.CompareTo(b.EffectiveUtc));
                return;
            }
        }
    }
}

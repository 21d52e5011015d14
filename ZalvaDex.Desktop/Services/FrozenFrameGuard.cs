using System.Numerics;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Per-tier constant-frame freeze detector: decides whether a decoded frame
/// is kept, or dropped with or without requesting a recreation.
/// </summary>
public sealed class FrozenFrameGuard
{
    /// <summary>
    /// Consecutive repeats of the same frame before it counts as frozen.
    /// </summary>
    public const int Threshold = 3;

    /// <summary>
    /// Bounded recreation budget per tier before the guard stops requesting
    /// recreation.
    /// </summary>
    public const int MaxConsecutiveRecreates = 3;

    // Global (not per-tier) ring of recent byte hashes tagged with the tier
    // that delivered them. A hash that reappears on a different tier is a
    // cross-tier ghost and is dropped without recreation.
    private const int RecentGlobalCap = 32;
    /// <summary>
    /// Maps each byte hash to the tier that first delivered it; _recentGlobalOrder decides which
    /// entry is evicted first.
    /// </summary>
    private readonly Dictionary<string, string> _recentGlobalTier = new();
    private readonly Queue<string> _recentGlobalOrder = new();

    private bool IsCrossTierGhost(string tier, string byteHash) =>
        _recentGlobalTier.TryGetValue(byteHash, out var t) && t != tier;

    private void RememberGlobal(string tier, string byteHash)
    {
        // An existing entry is kept as it is, so a hash stays tagged with its first tier and is
        // not re-queued.
        if (_recentGlobalTier.ContainsKey(byteHash)) return;
        _recentGlobalTier[byteHash] = tier;
        _recentGlobalOrder.Enqueue(byteHash);
        // This holds at most RecentGlobalCap hashes; the oldest is dropped first, so the 33rd
        // distinct hash evicts the 1st.
        if (_recentGlobalOrder.Count > RecentGlobalCap)
            _recentGlobalTier.Remove(_recentGlobalOrder.Dequeue());
    }

    private sealed class TierState
    {
        public string? LastHash;
        public ulong LastPerceptual;
        public int Repeats;
        public int ConsecutiveRecreates;
    }

    private readonly Dictionary<string, TierState> _byTier = new();

    /// <summary>
    /// True when the last Evaluate call saw a new frame — the caller logs the
    /// first such frame per class.
    /// </summary>
    public bool LastFrameWasNew { get; private set; }

    /// <summary>
    /// Evaluate one decoded frame against the per-tier freeze state.
    /// "New frame" = first frame of the tier, or a byte-hash change with at
    /// least 2 differing bits in the 64-bit perceptual hash.
    /// </summary>
    public FrozenFrameAction Evaluate(string tier, string byteHash, ulong perceptualHash)
    {
        if (!_byTier.TryGetValue(tier, out var t))
        {
            t = new TierState();
            _byTier[tier] = t;
        }

        // A change in byte hash with fewer than 2 perceptual bits flipped counts as a repeat, so
        // re-encodes of the same picture still build toward a freeze.
        bool isNew = t.LastHash == null
                     || (byteHash != t.LastHash
                         && BitOperations.PopCount(perceptualHash ^ t.LastPerceptual) >= 2);

        if (isNew)
        {
            t.LastHash = byteHash;
            t.LastPerceptual = perceptualHash;
            t.Repeats = 0;
            // Tier state is updated before the ghost check, so a ghost frame still becomes this
            // tier's new reference.
            t.ConsecutiveRecreates = 0; // real motion re-arms this tier's budget
            // A hash last delivered by a DIFFERENT tier is a cross-tier
            // ghost: drop it without recreation.
            if (IsCrossTierGhost(tier, byteHash))
            {
                LastFrameWasNew = false;
                return FrozenFrameAction.DropNoRecreate;
            }
            // A ghost is not remembered, so the hash stays tagged with the tier that delivered it
            // first.
            RememberGlobal(tier, byteHash);
            LastFrameWasNew = true;
            return FrozenFrameAction.Keep;
        }

        LastFrameWasNew = false;
        // With Threshold 3, the third repeat after a new frame returns a drop, and counting
        // restarts from zero.
        if (++t.Repeats >= Threshold)
        {
            t.Repeats = 0;
            // Once the budget is spent, later freezes are dropped without a rebuild until motion
            // or RearmRecreateBudgets resets it.
            if (t.ConsecutiveRecreates >= MaxConsecutiveRecreates)
                return FrozenFrameAction.DropNoRecreate;

            t.ConsecutiveRecreates++;
            return FrozenFrameAction.DropAndRecreate;
        }

        return FrozenFrameAction.Keep;
    }

    /// <summary>
    /// Rearm every tier's recreation budget — called after a successful
    /// recreate so separate freeze events each get a fresh budget.
    /// </summary>
    public void RearmRecreateBudgets()
    {
        // Every tier is reset, not only the one that triggered the recreate.
        foreach (var t in _byTier.Values)
            t.ConsecutiveRecreates = 0;
    }

    /// <summary>
    /// The caller rejected the frame as unusable. The tier's hash state is
    /// left untouched; the recreation budget is charged.
    /// </summary>
    public void RecordUnusable(string tier)
    {
        if (!_byTier.TryGetValue(tier, out var t))
        {
            // A tier seen only through this call is created with no hash, so its next Evaluate
            // call counts as a new frame.
            t = new TierState();
            _byTier[tier] = t;
        }

        LastFrameWasNew = false;
        // The count is capped at the maximum, so IsTierExhausted stays true without overflowing.
        if (t.ConsecutiveRecreates < MaxConsecutiveRecreates)
            t.ConsecutiveRecreates++;
    }

    /// <summary>
    /// True once the tier's bounded recreation budget is spent.
    /// </summary>
    public bool IsTierExhausted(string tier) =>
        _byTier.TryGetValue(tier, out var t)
        && t.ConsecutiveRecreates >= MaxConsecutiveRecreates;
}

/*
 * Value types for keyboard input events, detected SOCD transitions and input anomalies, plus a
 * static table of opposing movement keys. OpposingKeys turns its four key pairs into a two-way
 * lookup, so any movement key maps to the key on the other side of its axis.
 */
namespace ZalvaDex.Core.Models;

public struct InputEvent
{
    public long TimestampTicks { get; set; }
    public double TimestampMs { get; set; }
    public int VirtualKey { get; set; }
    public bool IsKeyDown { get; set; }
    public bool IsRepeat { get; set; }
    public bool Injected { get; set; }
}

/// <summary>One detected SOCD transition. Source/PairId are null when no
/// telemetry window preceded the transition.</summary>
public struct SOCDViolation
{
    public double TimestampMs { get; set; }
    public int KeyReleased { get; set; }
    public int KeyPressed { get; set; }
    public double GapMicroseconds { get; set; }
    /// <summary>Null when no telemetry window preceded the transition.</summary>
    public SocdSource? Source { get; set; }
    public long? PairId { get; set; }
}

public struct InputAnomaly
{
    public double TimestampMs { get; set; }
    public AnomalyType Type { get; set; }
    public int VirtualKey { get; set; }
    public string Detail { get; set; }
    public double? ReactionMs { get; set; }
    public long? PairId { get; set; }
}

public static class OpposingKeys
{
    public const int VK_W = 0x57;
    public const int VK_A = 0x41;
    public const int VK_S = 0x53;
    public const int VK_D = 0x44;
    public const int VK_LEFT = 0x25;
    public const int VK_UP = 0x26;
    public const int VK_RIGHT = 0x27;
    public const int VK_DOWN = 0x28;

    /// <summary>
    /// Each tuple is one axis, and the order within a pair does not matter because the lookup is
    /// filled both ways.
    /// </summary>
    public static readonly (int, int)[] Pairs =
    [
        (VK_A, VK_D),
        (VK_W, VK_S),
        (VK_LEFT, VK_RIGHT),
        (VK_UP, VK_DOWN),
    ];

    // Both directions — GetOpposing(A)=D and GetOpposing(D)=A.
    private static Dictionary<int, int> BuildOpposing()
    {
        // The capacity is 8 (two entries per pair), so filling the map never resizes it.
        var map = new Dictionary<int, int>(Pairs.Length * 2);
        foreach (var (first, second) in Pairs)
        {
            map[first] = second;
            map[second] = first;
        }

        return map;
    }

    /// <summary>
    /// Static initializers run in declaration order, so this field must stay below Pairs and above
    /// MovementKeys, which reads its keys. Reordering them would hit a null field at type
    /// initialization.
    /// </summary>
    private static readonly Dictionary<int, int> OpposingOf = BuildOpposing();

    /// <summary>
    /// All eight movement keys as a read-only set, built once.
    /// </summary>
    public static readonly IReadOnlySet<int> MovementKeys = OpposingOf.Keys.ToHashSet();

    /// <summary>
    /// Returns 0 for keys outside the pairs; for example, GetOpposing(0x57) gives 0x53, and
    /// GetOpposing(0x20) gives 0.
    /// </summary>
    public static int GetOpposing(int vk) => OpposingOf.GetValueOrDefault(vk, 0);
}

/*
 * Binds shortcuts to five secondary skill slots, tracks an armed wheel slot, and turns per-frame
 * Space key state into Space or Space+Space presses. The bindings bump Revision on each change and
 * derive the jump gesture from which of Space and Space+Space are bound. The resolver keeps a
 * pending first tap between calls, so it must see every frame in time order.
 */
namespace BrileTec.Shared.UI;

/// <summary>
/// Shortcuts of the five secondary skill slots; a shortcut belongs to at most one slot.
/// The jump gesture is dynamic: Space while Space is unbound, otherwise Space+Space
/// while that is unbound, and none when both are taken.
/// </summary>
public sealed class SkillControlBindings
{
    public const int SlotCount = 5;
    public int Revision { get; private set; }
    /// <summary>
    /// The unsigned cast sends negative slots to None too, not only slots of 5 and above.
    /// </summary>
    public SkillShortcut GetSecondary(int slot) { return (uint)slot < SlotCount ? _secondary[slot] : SkillShortcut.None; }
    public int FindSlot(SkillShortcut shortcut)
    {
        // None is never reported as bound, however many slots are empty.
        if (shortcut == SkillShortcut.None) return -1;
        for (int i = 0; i < SlotCount; i++) if (_secondary[i] == shortcut) return i;
        return -1;
    }
    public SkillShortcut JumpGesture => FindSlot(SkillShortcut.Space) >= 0
        ? (FindSlot(SkillShortcut.DoubleSpace) >= 0 ? SkillShortcut.None : SkillShortcut.DoubleSpace)
        : SkillShortcut.Space;
    /// <summary>
    /// True whenever Space or Space+Space is bound to some slot.
    /// </summary>
    public bool HasDoubleSpace { get { return JumpGesture == SkillShortcut.DoubleSpace || FindSlot(SkillShortcut.DoubleSpace) >= 0; } }
    public bool InteractAssigned => FindSlot(SkillShortcut.F) < 0;

    public bool Assign(int slot, SkillShortcut shortcut)
    {
        if ((uint)slot >= SlotCount || !Enum.IsDefined(shortcut)) return false;
        if (_secondary[slot] == shortcut) return true;
        // A shortcut moves rather than duplicates: with Space in slot 2, Assign(0, Space) empties
        // slot 2 and bumps Revision once.
        int current = FindSlot(shortcut); if (current >= 0) _secondary[current] = SkillShortcut.None;
        _secondary[slot] = shortcut; Revision++; return true;
    }
    public void Reset() { Array.Clear(_secondary); Revision++; }
    public string[] Export() => _secondary.Select(key => key.ToString()).ToArray();
    public void Import(IReadOnlyList<string>? shortcuts)
    {
        // Because Reset runs first, a null or short list leaves the other slots cleared.
        Reset();
        if (shortcuts is null) return;
        // IsDefined rejects numeric strings that parse but name no member; a repeated name ends up
        // in the later slot.
        for (int slot = 0; slot < Math.Min(SlotCount, shortcuts.Count); slot++)
            if (Enum.TryParse(shortcuts[slot], true, out SkillShortcut key) && Enum.IsDefined(key)) Assign(slot, key);
    }
    private readonly SkillShortcut[] _secondary = new SkillShortcut[SlotCount];
}

/// <summary>
/// Armed wheel selection: a slot is chosen, stays armed until consumed or cancelled.
/// </summary>
public sealed class SkillWheelSelection
{
    public int SelectedSlot { get; private set; } = -1;
    public bool IsArmed => SelectedSlot >= 0;

    public void Cancel() { SelectedSlot = -1; }
    /// <summary>
    /// Out-of-range input disarms the selection.
    /// </summary>
    public void Select(int slot) { SelectedSlot = slot is >= 0 and < SkillControlBindings.SlotCount ? slot : -1; }

    /// <summary>Cycle through the equipped slots only, wrapping in slot order.</summary>
    public bool Cycle(int direction, int equippedMask)
    {
        equippedMask &= (1 << SkillControlBindings.SlotCount) - 1;
        if (equippedMask == 0) { Cancel(); return false; }
        if (direction == 0) return false;
        int step = Math.Sign(direction);
        // With nothing armed, a forward cycle starts at slot 0 and a backward one at slot 4.
        int start = SelectedSlot >= 0 ? SelectedSlot : (step > 0 ? -1 : 0);
        for (int n = 0; n < SkillControlBindings.SlotCount; n++)
        {
            // The double modulo keeps negatives in range: (0 - 1) % 5 is -1, then (-1 + 5) % 5 is
            // 4.
            start = ((start + step) % SkillControlBindings.SlotCount + SkillControlBindings.SlotCount) % SkillControlBindings.SlotCount;
            if ((equippedMask & (1 << start)) != 0) { SelectedSlot = start; return true; }
        }
        return false;
    }

    /// <summary>Returns the selected slot and disarms the selection.</summary>
    public int Consume()
    {
        // Gives -1 when nothing was armed.
        int slot = SelectedSlot; Cancel(); return slot;
    }
}

public readonly record struct SpaceGestureFrame(SkillShortcut Pressed, SkillShortcut Held);

/// <summary>
/// Deterministic host timer: one semantic keydown, and for Space+Space one bounded
/// double-tap window.
/// </summary>
public sealed class SpaceGestureResolver
{
    public const double DoubleTapSeconds = 0.22;
    /// <summary>
    /// NaN means no first tap is pending; a clock that runs backwards resets everything.
    /// </summary>
    private double _firstPress = double.NaN, _lastTime = double.NegativeInfinity;
    private SkillShortcut _active = SkillShortcut.None;
    private bool _releasedSinceFirst;

    public void Reset()
    {
        _firstPress = double.NaN; _lastTime = double.NegativeInfinity;
        _active = SkillShortcut.None; _releasedSinceFirst = false;
    }

    public SpaceGestureFrame Update(double nowSeconds, bool pressed, bool down, bool hasDoubleAction)
    {
        // A non-finite time clears all state and returns an empty frame.
        if (!double.IsFinite(nowSeconds)) { Reset(); return default; }
        if (nowSeconds < _lastTime) Reset();
        _lastTime = nowSeconds;
        SkillShortcut emittedPress = SkillShortcut.None;
        if (!down)
        {
            _active = SkillShortcut.None;
            if (!double.IsNaN(_firstPress)) _releasedSinceFirst = true;
        }
        if (!hasDoubleAction)
        {
            _firstPress = double.NaN;
            // Without a double-tap action, each press fires Space at once.
            if (pressed) { emittedPress = SkillShortcut.Space; _active = down ? SkillShortcut.Space : SkillShortcut.None; }
            return new(emittedPress, _active);
        }
        // A second tap needs a release in between and at most 0.22 s: press at 1.00, release,
        // press at 1.15 gives Space+Space.
        if (pressed && _releasedSinceFirst && !double.IsNaN(_firstPress) && nowSeconds - _firstPress <= DoubleTapSeconds)
        {
            _firstPress = double.NaN; _releasedSinceFirst = false;
            emittedPress = SkillShortcut.DoubleSpace;
            _active = down ? SkillShortcut.DoubleSpace : SkillShortcut.None;
        }
        else
        {
            // An expired tap fires a late Space, held only if the key never went up.
            if (!double.IsNaN(_firstPress) && nowSeconds - _firstPress >= DoubleTapSeconds)
            {
                _firstPress = double.NaN;
                emittedPress = SkillShortcut.Space;
                _active = down && !_releasedSinceFirst ? SkillShortcut.Space : SkillShortcut.None;
                _releasedSinceFirst = false;
            }
            // A press and release in the same frame counts as already released.
            if (pressed) { _firstPress = nowSeconds; _releasedSinceFirst = !down; }
        }
        return new(emittedPress, _active);
    }
}

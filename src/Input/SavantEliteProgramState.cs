namespace Tippy.Core.Input;

/// <summary>
/// Host-tested decoder for the Savant Elite PCC program state.  Its three
/// indexed-state reports contain disjoint switch IDs for ordinary and
/// expression momentary sources.  A source present on the first scan is
/// treated as declared hold/setup state rather than a fabricated press; all
/// later presses and releases are reported as exact edges.
/// </summary>
public sealed class SavantEliteProgramState
{
    private readonly bool[] _held = new bool[3];
    private bool _armed;

    public IReadOnlyList<PedalTransition> Process(ReadOnlySpan<byte> report)
    {
        // Bytes 0 and 1 are skipped. Bytes 2–6 each hold either 0 (empty) or one pressed switch
        // identifier. Any other identifier, or one repeated in the same report, is rejected rather
        // than ignored.
        if (report.Length != 7)
            throw new InvalidDataException("FS30A state must contain seven bytes.");
        Span<bool> present = stackalloc bool[3];
        present.Clear();
        for (var i = 2; i < report.Length; i++)
        {
            var id = report[i];
            if (id == 0) continue;
            if (id < 5 || id > 7 || present[id - 5])
                throw new InvalidDataException("Unexpected FS30A switch identifier.");
            present[id - 5] = true;
        }
        // The first report is taken as the held state and gives no edges. A pedal that is already
        // down at startup therefore gives no press, but its later release is reported.
        if (!_armed)
        {
            present.CopyTo(_held);
            _armed = true;
            return Array.Empty<PedalTransition>();
        }
        var result = new List<PedalTransition>();
        for (var i = 0; i < 3; i++)
        {
            if (_held[i] == present[i]) continue;
            _held[i] = present[i];
            result.Add(new PedalTransition(i, present[i]));
        }
        return result;
    }

    /// <summary>
    /// This emits releases only for switches currently held. It then disarms, so after a reconnect
    /// the next report is again taken as the held state.
    /// </summary>
    public IReadOnlyList<PedalTransition> ReleaseAll()
    {
        var result = new List<PedalTransition>();
        for (var i = 0; i < 3; i++)
        {
            if (_held[i]) result.Add(new PedalTransition(i, false));
            _held[i] = false;
        }
        _armed = false;
        return result;
    }
}

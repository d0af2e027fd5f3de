/*
 * Checks how SavantEliteProgramState turns seven-byte FS30A reports into pedal edges. The first
 * report, and the first after ReleaseAll, only record which pedals are down. Later reports give
 * one press or release per changed pedal, in pedal order. A malformed report throws
 * InvalidDataException.
 */
using Tippy.Core.Input;

namespace Tippy.Core.Tests;

public sealed class SavantEliteProgramStateTests
{
    private static readonly byte[] AllUp = new byte[7];

    /// <summary>
    /// Writes the given switch IDs from byte 2 onward, so Held(7, 5) is 00 00 07 05 00 00 00.
    /// </summary>
    private static byte[] Held(params byte[] ids)
    {
        var report = new byte[7];
        ids.CopyTo(report, 2);
        return report;
    }

    [Fact]
    public void ReportsGiveOneEdgePerPedalChange()
    {
        var state = new SavantEliteProgramState();
        Assert.Empty(state.Process(AllUp));

        Assert.Equal([new PedalTransition(1, true)], state.Process(Held(6)));
        Assert.Equal([new PedalTransition(1, false)], state.Process(AllUp));
        // The IDs arrive as 7 then 5, but the edges come back by index: 0, then 2.
        Assert.Equal(
            [new PedalTransition(0, true), new PedalTransition(2, true)],
            state.Process(Held(7, 5)));
    }

    [Fact]
    public void ReleaseAllReleasesHeldPedalsThenTakesNextReportAsHeldState()
    {
        var state = new SavantEliteProgramState();
        state.Process(AllUp);
        state.Process(Held(6));

        Assert.Equal([new PedalTransition(1, false)], state.ReleaseAll());
        Assert.Empty(state.Process(Held(5)));
        Assert.Equal([new PedalTransition(0, false)], state.Process(AllUp));
    }

    [Fact]
    public void PedalDownAtStartGivesNoPressButOtherPedalsAndItsReleaseAreReported()
    {
        var state = new SavantEliteProgramState();

        // Pedal 7 is already down at the first report, so no press is reported for it, but its
        // later release is.
        Assert.Empty(state.Process(Held(7)));
        Assert.Equal([new PedalTransition(0, true)], state.Process(Held(7, 5)));
        Assert.Equal(
            [new PedalTransition(0, false), new PedalTransition(2, false)],
            state.Process(AllUp));
    }

    /// <summary>
    /// Six and eight bytes fail on length. IDs 4 and 8 fall outside 5–7. ID 5 in both byte 2 and
    /// byte 6 is a duplicate.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0, 0, 0, 0, 0, 0 })]
    [InlineData(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 })]
    [InlineData(new byte[] { 0, 0, 4, 0, 0, 0, 0 })]
    [InlineData(new byte[] { 0, 0, 8, 0, 0, 0, 0 })]
    [InlineData(new byte[] { 0, 0, 5, 0, 0, 0, 5 })]
    public void MalformedReportsAreRejected(byte[] report)
    {
        var state = new SavantEliteProgramState();
        state.Process(AllUp);

        Assert.Throws<InvalidDataException>(() => state.Process(report));
    }
}

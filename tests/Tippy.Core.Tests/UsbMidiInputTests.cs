/*
 * Tests how packed 32-bit USB MIDI words decode into UsbMidiInputMessage. It also tests how
 * UsbMidiInputInterpreter matches those messages against switch and expression mappings, mostly
 * through the shared Pacer factory template. In each word the low byte is the status, the next is
 * the first data byte and the third is the second. Switch events are formatted as in the example
 * program. Expressions turn the second data byte into an output value through Transform.
 */
using Tippy.Core.Input;
using Tippy.Core.Models;

namespace Tippy.Core.Tests;

public sealed class UsbMidiInputTests
{
    private static readonly UsbMidiInputDefinition Pacer =
        UsbMidiControllerTemplates.CreatePacerFactoryTemplate("PACER");

    /// <summary>
    /// Runs one word against every Pacer switch mapping and collects the events. An empty list
    /// means no mapping matched.
    /// </summary>
    private static List<string> SwitchEvents(uint word)
    {
        var message = UsbMidiInputMessage.Parse(word);
        var events = new List<string>();
        foreach (var mapping in Pacer.Switches)
        {
            if (UsbMidiInputInterpreter.TryInterpretSwitch(mapping, message, out var isPressed, out var isPulse))
                events.Add($"{mapping.Name} {(isPulse ? "pulse" : isPressed ? "down" : "up")}");
        }
        return events;
    }

    /// <summary>
    /// Data bytes keep only their low seven bits: in 0xE4BC93, 0xBC gives note 60 and 0xE4 gives
    /// velocity 100. A note on with velocity 0 reads as a note off. 0xF8 still yields channel 9,
    /// from its low nibble 8 plus one.
    /// </summary>
    [Theory]
    [InlineData(0x007F5BB0u, UsbMidiInputMessageKind.ControlChange, 1, "CC · ch 1 · 91 · value 127")]
    [InlineData(0x00E4BC93u, UsbMidiInputMessageKind.NoteOn, 4, "Note on · ch 4 · 60 · velocity 100")]
    [InlineData(0x00003C90u, UsbMidiInputMessageKind.NoteOff, 1, "Note off · ch 1 · 60 · velocity 0")]
    [InlineData(0x000005CFu, UsbMidiInputMessageKind.ProgramChange, 16, "Program · ch 16 · 5")]
    [InlineData(0x000000F8u, UsbMidiInputMessageKind.Unsupported, 9, "Unsupported MIDI status 0xF8")]
    public void WordsDecodeToMessages(uint word, UsbMidiInputMessageKind kind, int channel, string description)
    {
        var message = UsbMidiInputMessage.Parse(word);

        Assert.Equal(kind, message.Kind);
        Assert.Equal(channel, message.Channel);
        Assert.Equal(description, message.Description);
    }

    /// <summary>
    /// CC 91 pulses even at value 0. CC 80 and CC 83 are momentary: 0x40 (64) reads as down and
    /// 0x3F (63) as up. 0x50B5 on channel 6 still matches because the Pacer switches take any
    /// channel. CC 70 and a note on 91 match nothing, so no events are expected.
    /// </summary>
    [Theory]
    [InlineData(0x00005BB0u, "Switch 1 pulse")]
    [InlineData(0x007F50B0u, "External FS 1 down")]
    [InlineData(0x000050B5u, "External FS 1 up")]
    [InlineData(0x004053B0u, "External FS 4 down")]
    [InlineData(0x003F53B0u, "External FS 4 up")]
    [InlineData(0x007F46B0u)]
    [InlineData(0x007F5B90u)]
    public void PacerMessagesGiveSwitchEvents(uint word, params string[] expected)
    {
        Assert.Equal(expected, SwitchEvents(word));
    }

    /// <summary>
    /// A Note pulse fires on a note on for 60 but not at velocity 0, which parses as a note off. A
    /// program mapping fires on program 60 but not on CC 60. When the mapping fires, both out
    /// values are true; otherwise both are false.
    /// </summary>
    [Theory]
    [InlineData(UsbMidiSwitchMessageType.Note, 0x00643C90u, true)]
    [InlineData(UsbMidiSwitchMessageType.Note, 0x00003C90u, false)]
    [InlineData(UsbMidiSwitchMessageType.ProgramChange, 0x00003CC0u, true)]
    [InlineData(UsbMidiSwitchMessageType.ProgramChange, 0x00003CB0u, false)]
    public void NotePulsesFireOnNoteOnAndProgramMappingsOnProgramChange(
        UsbMidiSwitchMessageType type, uint word, bool fires)
    {
        var mapping = new UsbMidiSwitchMapping
        {
            MessageType = type, Activation = UsbMidiSwitchActivation.Pulse, Number = 60,
        };

        Assert.Equal(fires, UsbMidiInputInterpreter.TryInterpretSwitch(
            mapping, UsbMidiInputMessage.Parse(word), out var isPressed, out var isPulse));
        Assert.Equal((fires, fires), (isPressed, isPulse));
    }

    /// <summary>
    /// 0xBF is channel 16, which a channel 0 mapping accepts. A channel 2 mapping rejects 0xB0
    /// (channel 1) and accepts 0xB1. Switch and expression matching must agree in every case.
    /// </summary>
    [Theory]
    [InlineData(0, 0x007F0BBFu, true)]
    [InlineData(2, 0x007F0BB0u, false)]
    [InlineData(2, 0x007F0BB1u, true)]
    public void ChannelZeroMatchesAnyOtherOnlyItsOwn(int channel, uint word, bool matches)
    {
        var message = UsbMidiInputMessage.Parse(word);
        var switchMapping = new UsbMidiSwitchMapping
        {
            MessageType = UsbMidiSwitchMessageType.ControlChange, Channel = channel, Number = 11,
        };
        var expression = new UsbMidiContinuousMapping { Channel = channel, Controller = 11 };

        Assert.Equal(matches, UsbMidiInputInterpreter.TryInterpretSwitch(switchMapping, message, out _, out _));
        Assert.Equal(matches, UsbMidiInputInterpreter.MatchesContinuous(expression, message));
    }

    [Theory]
    [InlineData(1, 0)]
    [InlineData(64, 64)]
    [InlineData(126, 127)]
    public void PacerExpressionTakesCc7OnAnyChannel(int value, int expected)
    {
        var expression = Pacer.ContinuousControls[0];
        // Shifts bind tighter than OR, so this builds status 0xB5 (CC on channel 6), controller 7
        // and the value. The first Pacer expression accepts it while the CC 11 one does not, and a
        // note word numbered 7 is rejected. Near the ends, 1 drops to 0 and 126 rises to 127,
        // while 64 passes through unchanged.
        var message = UsbMidiInputMessage.Parse(0xB5u | 7u << 8 | (uint)value << 16);

        Assert.True(UsbMidiInputInterpreter.MatchesContinuous(expression, message));
        Assert.False(UsbMidiInputInterpreter.MatchesContinuous(Pacer.ContinuousControls[1], message));
        Assert.False(UsbMidiInputInterpreter.MatchesContinuous(expression, UsbMidiInputMessage.Parse(0x000790u)));
        Assert.Equal(expected, expression.Transform(message.Data2));
    }

    /// <summary>
    /// These cases use no dead zone. Linear passes 1 through, inverted Soft maps 95 to 64, and Fast
    /// maps 64 to 32. With the output range reversed from 100 to -100, 32 (about a quarter of 127)
    /// maps to 50, a quarter of the way down.
    /// </summary>
    [Theory]
    [InlineData(false, UsbMidiContinuousCurve.Linear, 0, 127, 1, 1)]
    [InlineData(true, UsbMidiContinuousCurve.Soft, 0, 127, 95, 64)]
    [InlineData(false, UsbMidiContinuousCurve.Fast, 0, 127, 64, 32)]
    [InlineData(false, UsbMidiContinuousCurve.Linear, 100, -100, 32, 50)]
    public void TransformWithoutDeadZone(
        bool invert, UsbMidiContinuousCurve curve, int minimum, int maximum, int input, int expected)
    {
        var mapping = new UsbMidiContinuousMapping
        {
            DeadZonePercent = 0, Invert = invert, Curve = curve,
            OutputMinimum = minimum, OutputMaximum = maximum,
        };

        Assert.Equal(expected, mapping.Transform(input));
    }
}

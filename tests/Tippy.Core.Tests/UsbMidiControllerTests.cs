/*
 * Tests the USB MIDI controller model. It covers the Pacer factory template's switch and
 * expression layout and how Normalize repairs a hand-built definition. It also checks that Clone
 * gives an independent copy with the same Id, that JSON round trips work, and the one-line labels
 * that mappings and definitions print.
 */
using System.Text.Json;
using Tippy.Core.Input;
using Tippy.Core.Models;

namespace Tippy.Core.Tests;

public sealed class UsbMidiControllerTests
{
    [Fact]
    public void PacerTemplateListsTenSwitchesAndTwoUnassignedExpressions()
    {
        // The endpoint name is trimmed, and ordinal 40 is held to 31.
        var pacer = UsbMidiControllerTemplates.CreatePacerFactoryTemplate("  PACER MIDI 1 ", 40);

        Assert.Equal("PACER MIDI 1", pacer.EndpointName);
        Assert.Equal(31, pacer.EndpointOrdinal);
        Assert.Equal(Enumerable.Range(0, 10), pacer.Switches.Select(mapping => mapping.SwitchIndex));
        // Switch indexes 0–9 carry CC 91–95, 1 and 80–83. The first six pulse and the rest are
        // momentary. Channel 0 on every switch lets any channel through.
        Assert.Equal([91, 92, 93, 94, 95, 1, 80, 81, 82, 83], pacer.Switches.Select(mapping => mapping.Number));
        Assert.All(pacer.Switches, mapping => Assert.Equal(
            mapping.SwitchIndex < 6 ? UsbMidiSwitchActivation.Pulse : UsbMidiSwitchActivation.Momentary,
            mapping.Activation));
        Assert.All(pacer.Switches, mapping => Assert.Equal(0, mapping.Channel));
        Assert.Equal([7, 11], pacer.ContinuousControls.Select(mapping => mapping.Controller));
        Assert.All(pacer.ContinuousControls, mapping =>
            Assert.Equal(UsbMidiContinuousTargetType.Unassigned, mapping.TargetType));
    }

    [Fact]
    public void NormalizeKeepsLastMappingPerSlotAndClampsValues()
    {
        // Two mappings share SwitchIndex 2, and Normalize keeps the later one. 'First' is dropped,
        // and the blank-named mapping becomes 'Switch 3' (index plus one). Its Number 200 is
        // clamped to 127, Channel 20 to 16 and threshold 0 to 1.
        var definition = new UsbMidiInputDefinition
        {
            DisplayName = " ",
            Switches =
            [
                new() { Name = "First", SwitchIndex = 2 },
                new() { Name = " ", SwitchIndex = 2, Number = 200, Channel = 20, PressThreshold = 0 },
                new() { Name = "Program", SwitchIndex = 40, MessageType = UsbMidiSwitchMessageType.ProgramChange },
            ],
            ContinuousControls = [new() { Name = "", Controller = 4, DeadZonePercent = 50, TargetChannel = 0 }],
        };

        definition.Normalize();

        Assert.Equal("USB MIDI foot control", definition.DisplayName);
        var (kept, program) = (definition.Switches[0], definition.Switches[1]);
        Assert.Equal(2, definition.Switches.Count);
        Assert.Equal(("Switch 3", 127, 16, 1), (kept.Name, kept.Number, kept.Channel, kept.PressThreshold));
        // Index 40 is held to 31, and the program change mapping is forced to pulse. SwitchCount
        // then reads 32, one past that index.
        Assert.Equal((31, UsbMidiSwitchActivation.Pulse), (program.SwitchIndex, program.Activation));
        Assert.Equal(32, definition.SwitchCount);
        var expression = definition.ContinuousControls[0];
        // The blank expression name becomes 'CC 4' from its controller. The 50% dead zone is cut
        // to 20, and target channel 0 is raised to 1.
        Assert.Equal(("CC 4", 20, 1), (expression.Name, expression.DeadZonePercent, expression.TargetChannel));
    }

    [Fact]
    public void EditingACloneLeavesTheOriginal()
    {
        var original = UsbMidiControllerTemplates.CreatePacerFactoryTemplate("PACER");
        // Changing a mapping field on the copy, or removing from its list, must leave the original
        // as it was. So the copy cannot share the lists or the mapping objects.
        var copy = original.Clone();

        copy.Switches[0].Number = 5;
        copy.ContinuousControls[0].Invert = true;
        copy.Switches.RemoveAt(9);

        Assert.Equal(original.Id, copy.Id);
        Assert.Equal(91, original.Switches[0].Number);
        Assert.False(original.ContinuousControls[0].Invert);
        Assert.Equal(10, original.Switches.Count);
    }

    [Fact]
    public void JsonRoundTripKeepsIdAndSkipsSwitchCount()
    {
        var original = UsbMidiControllerTemplates.CreatePacerFactoryTemplate("PACER");

        // SwitchCount must not appear in the JSON, while Id must survive the round trip. The
        // switches are compared through their labels.
        var json = JsonSerializer.Serialize(original);
        var loaded = JsonSerializer.Deserialize<UsbMidiInputDefinition>(json)!;

        Assert.DoesNotContain(nameof(UsbMidiInputDefinition.SwitchCount), json);
        Assert.Equal(original.Id, loaded.Id);
        Assert.Equal(original.Switches.Select(mapping => mapping.ToString()), loaded.Switches.Select(mapping => mapping.ToString()));
    }

    /// <summary>
    /// Target is empty in the MIDI and OSC cases, yet the labels name CC 11 ch 1 and
    /// /tippy/expression. A gamepad target is shown after 'Xbox'.
    /// </summary>
    [Theory]
    [InlineData(UsbMidiContinuousTargetType.MidiControlChange, "", "Pedal · CC 7 ch 3 → MIDI CC 11 ch 1")]
    [InlineData(UsbMidiContinuousTargetType.Osc, "", "Pedal · CC 7 ch 3 → OSC /tippy/expression")]
    [InlineData(UsbMidiContinuousTargetType.GamepadAxis, "Right Trigger", "Pedal · CC 7 ch 3 → Xbox Right Trigger")]
    [InlineData(UsbMidiContinuousTargetType.Unassigned, "", "Pedal · CC 7 ch 3 → unassigned")]
    public void ExpressionLabelsNameTheirTarget(UsbMidiContinuousTargetType type, string target, string expected)
    {
        var mapping = new UsbMidiContinuousMapping
        {
            Name = "Pedal", Channel = 3, Controller = 7, TargetType = type, Target = target,
        };

        Assert.Equal(expected, mapping.ToString());
    }

    [Fact]
    public void SwitchAndDefinitionLabels()
    {
        var pacer = UsbMidiControllerTemplates.CreatePacerFactoryTemplate("PACER");
        var single = new UsbMidiInputDefinition
        {
            DisplayName = "Pedal",
            Switches = [new() { Name = "Note", Channel = 2, Number = 60, PressThreshold = 100 }],
            ContinuousControls = [new()],
        };

        // A label numbers the switch as SwitchIndex plus one and shows channel 0 as 'any'. The
        // momentary mapping adds its threshold as '≥ 100'. The unset MessageType on 'single' is
        // labelled Note.
        Assert.Equal("1. Switch 1 · CC ch any, 91 · pulse", pacer.Switches[0].ToString());
        Assert.Equal("1. Note · Note ch 2, 60 · momentary ≥ 100", single.Switches[0].ToString());
        // The definition label uses the template's display name rather than the endpoint 'PACER'.
        // A count of one takes the singular noun.
        Assert.Equal("Nektar PACER · 10 switches, 2 expressions", pacer.ToString());
        Assert.Equal("Pedal · 1 switch, 1 expression", single.ToString());
    }
}

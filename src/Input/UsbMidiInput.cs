/*
 * Decodes packed MIDI words into typed messages, matches those messages against switch and
 * continuous mappings, and builds a ready-made controller definition. Parse splits the low three
 * bytes of a packed word into status and two data values. TryInterpretSwitch first filters by
 * channel and number, then derives the press state from the mapping's message type and activation.
 * MatchesContinuous applies the same filter to control changes only. The template factory fills a
 * definition with pulse and momentary CC switches plus two expression mappings, and normalizes it
 * before returning.
 */
using Tippy.Core.Models;

namespace Tippy.Core.Input;

public enum UsbMidiInputMessageKind
{
    NoteOff,
    NoteOn,
    ControlChange,
    ProgramChange,
    Unsupported,
}

/// <summary>
/// A small, allocation-free value decoded from the native MIDI IN ring.
/// <see cref="Channel"/> is one-based, matching MIDI 1.0 user-facing
/// channel numbers.
/// </summary>
public readonly record struct UsbMidiInputMessage(
    UsbMidiInputMessageKind Kind,
    int Channel,
    int Data1,
    int Data2,
    uint PackedValue)
{
    public static UsbMidiInputMessage Parse(uint packedValue)
    {
        // Status is the low byte, and both data bytes are masked to seven bits, so Data1 and Data2
        // always lie in 0–127.
        var status = unchecked((int)(packedValue & 0xFFu));
        var data1 = unchecked((int)((packedValue >> 8) & 0x7Fu));
        var data2 = unchecked((int)((packedValue >> 16) & 0x7Fu));
        // The low status nibble is zero-based, so status 0x93 gives channel 4.
        var channel = (status & 0x0F) + 1;
        // A note on with velocity 0 is reported as note off. Statuses such as 0xE0 or 0xF0 fall
        // through to Unsupported.
        var kind = (status & 0xF0) switch
        {
            0x80 => UsbMidiInputMessageKind.NoteOff,
            0x90 => data2 == 0 ? UsbMidiInputMessageKind.NoteOff : UsbMidiInputMessageKind.NoteOn,
            0xB0 => UsbMidiInputMessageKind.ControlChange,
            0xC0 => UsbMidiInputMessageKind.ProgramChange,
            _ => UsbMidiInputMessageKind.Unsupported,
        };
        return new UsbMidiInputMessage(kind, channel, data1, data2, packedValue);
    }

    /// <summary>
    /// Unsupported messages show only the status byte, as two hex digits.
    /// </summary>
    public string Description => Kind switch
    {
        UsbMidiInputMessageKind.NoteOn =>
            $"Note on · ch {Channel} · {Data1} · velocity {Data2}",
        UsbMidiInputMessageKind.NoteOff =>
            $"Note off · ch {Channel} · {Data1} · velocity {Data2}",
        UsbMidiInputMessageKind.ControlChange =>
            $"CC · ch {Channel} · {Data1} · value {Data2}",
        UsbMidiInputMessageKind.ProgramChange =>
            $"Program · ch {Channel} · {Data1}",
        _ => $"Unsupported MIDI status 0x{PackedValue & 0xFFu:X2}",
    };
}

public static class UsbMidiInputInterpreter
{
    public static bool TryInterpretSwitch(
        UsbMidiSwitchMapping mapping,
        UsbMidiInputMessage message,
        out bool isPressed,
        out bool isPulse)
    {
        isPressed = false;
        isPulse = false;
        // A mapping channel of 0 matches every channel. Data1 holds the note, controller or
        // program number depending on the message kind.
        if ((mapping.Channel != 0 && mapping.Channel != message.Channel)
            || mapping.Number != message.Data1)
            return false;

        switch (mapping.MessageType)
        {
            case UsbMidiSwitchMessageType.Note:
                if (message.Kind is not (UsbMidiInputMessageKind.NoteOn or UsbMidiInputMessageKind.NoteOff))
                    return false;
                // Pulse note mappings report no match for note off, so one tap yields exactly one
                // pulse.
                if (mapping.Activation == UsbMidiSwitchActivation.Pulse)
                {
                    if (message.Kind != UsbMidiInputMessageKind.NoteOn) return false;
                    isPressed = true;
                    isPulse = true;
                    return true;
                }
                isPressed = message.Kind == UsbMidiInputMessageKind.NoteOn;
                return true;

            case UsbMidiSwitchMessageType.ControlChange:
                if (message.Kind != UsbMidiInputMessageKind.ControlChange) return false;
                if (mapping.Activation == UsbMidiSwitchActivation.Pulse)
                {
                    isPressed = true;
                    isPulse = true;
                }
                else
                {
                    // With the default threshold of 64, a value of 64 presses and 63 releases.
                    isPressed = message.Data2 >= mapping.PressThreshold;
                }
                return true;

            // Program changes always yield a pulse whatever Activation holds; the mapping's
            // Normalize also forces Pulse for this type.
            case UsbMidiSwitchMessageType.ProgramChange:
                if (message.Kind != UsbMidiInputMessageKind.ProgramChange) return false;
                isPressed = true;
                isPulse = true;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only kind, channel and controller are compared; the value is left to the mapping's
    /// Transform.
    /// </summary>
    public static bool MatchesContinuous(UsbMidiContinuousMapping mapping, UsbMidiInputMessage message) =>
        message.Kind == UsbMidiInputMessageKind.ControlChange
        && (mapping.Channel == 0 || mapping.Channel == message.Channel)
        && mapping.Controller == message.Data1;
}

public static class UsbMidiControllerTemplates
{
    public static UsbMidiInputDefinition CreatePacerFactoryTemplate(
        string endpointName,
        int endpointOrdinal = 0)
    {
        // Every mapping uses channel 0, so the template accepts messages on any channel.
        var template = new UsbMidiInputDefinition
        {
            EndpointName = endpointName,
            EndpointOrdinal = endpointOrdinal,
            DisplayName = "Nektar PACER",
            Switches = new List<UsbMidiSwitchMapping>
            {
                PulseCc("Switch 1", 91, 0),
                PulseCc("Switch 2", 92, 1),
                PulseCc("Switch 3", 93, 2),
                PulseCc("Switch 4", 94, 3),
                PulseCc("Switch 5", 95, 4),
                PulseCc("Switch 6", 1, 5),
                MomentaryCc("External FS 1", 80, 6),
                MomentaryCc("External FS 2", 81, 7),
                MomentaryCc("External FS 3", 82, 8),
                MomentaryCc("External FS 4", 83, 9),
            },
            ContinuousControls = new List<UsbMidiContinuousMapping>
            {
                new()
                {
                    // Controllers 7 and 11 here match the CC numbers the PACER factory mode sends
                    // for its expression outputs.
                    Name = "Expression 1",
                    Channel = 0,
                    Controller = 7,
                },
                new()
                {
                    Name = "Expression 2",
                    Channel = 0,
                    Controller = 11,
                },
            },
        };
        // Normalize trims the names, clamps the channels and numbers, and keeps one mapping per
        // switch slot, ordered by index.
        template.Normalize();
        return template;
    }

    /// <summary>
    /// Pulse mappings turn any value of this controller into a single press, so the host sees a
    /// full click per message.
    /// </summary>
    private static UsbMidiSwitchMapping PulseCc(string name, int controller, int index) => new()
    {
        Name = name,
        MessageType = UsbMidiSwitchMessageType.ControlChange,
        Activation = UsbMidiSwitchActivation.Pulse,
        Channel = 0,
        Number = controller,
        SwitchIndex = index,
    };

    /// <summary>
    /// Momentary mappings press at or above PressThreshold, which keeps its default of 64 here.
    /// </summary>
    private static UsbMidiSwitchMapping MomentaryCc(string name, int controller, int index) => new()
    {
        Name = name,
        MessageType = UsbMidiSwitchMessageType.ControlChange,
        Activation = UsbMidiSwitchActivation.Momentary,
        Channel = 0,
        Number = controller,
        SwitchIndex = index,
    };
}

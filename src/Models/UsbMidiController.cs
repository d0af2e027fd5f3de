using System.Text.Json.Serialization;

namespace Tippy.Core.Models;

public enum UsbMidiSwitchMessageType
{
    Note,
    ControlChange,
    ProgramChange,
}

public enum UsbMidiSwitchActivation
{
    Momentary,
    Pulse,
}

public enum UsbMidiContinuousTargetType
{
    Unassigned,
    MidiControlChange,
    Osc,
    GamepadAxis,
}

public enum UsbMidiContinuousCurve
{
    Linear,
    Soft,
    Fast,
}

/// <summary>
/// A calibrated mapping from one switch of a class-compliant USB MIDI
/// foot controller to Tippy's ordinary switch vocabulary.  Momentary
/// mappings preserve the host switch's down and up transitions; pulse
/// mappings translate the one message emitted by devices such as the
/// Nektar PACER factory mode into a complete Tippy click.
/// </summary>
public sealed class UsbMidiSwitchMapping
{
    public string Name { get; set; } = "MIDI switch";
    public UsbMidiSwitchMessageType MessageType { get; set; }
    public UsbMidiSwitchActivation Activation { get; set; }
    public int Channel { get; set; } = 1;
    public int Number { get; set; }
    public int SwitchIndex { get; set; }
    public int PressThreshold { get; set; } = 64;

    public void Normalize()
    {
        Name = string.IsNullOrWhiteSpace(Name)
            ? $"Switch {SwitchIndex + 1}" : Name.Trim();
        // Channel 0 means "any channel": ToString prints it as "any" and the interpreter skips the
        // channel test. 1–16 are the user-facing MIDI channels.
        Channel = Math.Clamp(Channel, 0, 16);
        Number = Math.Clamp(Number, 0, 127);
        // The 0–31 range matches the Take(32) in UsbMidiInputDefinition.Normalize, so that limit
        // never drops a distinct slot.
        SwitchIndex = Math.Clamp(SwitchIndex, 0, 31);
        PressThreshold = Math.Clamp(PressThreshold, 1, 127);
        // A program change has no matching release message, so the only usable activation is a
        // pulse.
        if (MessageType == UsbMidiSwitchMessageType.ProgramChange)
            Activation = UsbMidiSwitchActivation.Pulse;
    }

    public UsbMidiSwitchMapping Clone() => new()
    {
        Name = Name,
        MessageType = MessageType,
        Activation = Activation,
        Channel = Channel,
        Number = Number,
        SwitchIndex = SwitchIndex,
        PressThreshold = PressThreshold,
    };

    public override string ToString() =>
        $"{SwitchIndex + 1}. {Name} · {MessageTypeLabel()} ch {(Channel == 0 ? "any" : Channel)}, {Number} · "
        + (Activation == UsbMidiSwitchActivation.Pulse ? "pulse" : $"momentary ≥ {PressThreshold}");

    private string MessageTypeLabel() => MessageType switch
    {
        UsbMidiSwitchMessageType.Note => "Note",
        UsbMidiSwitchMessageType.ControlChange => "CC",
        _ => "Program",
    };
}

/// <summary>
/// A calibrated conversion from a MIDI expression control to unipolar
/// OSC, MIDI CC or Xbox trigger output.  The conversion is intentionally
/// small and side-effect free so it can be tested without hardware.
/// </summary>
public sealed class UsbMidiContinuousMapping
{
    public string Name { get; set; } = "Expression";
    public int Channel { get; set; } = 1;
    public int Controller { get; set; } = 11;
    public UsbMidiContinuousTargetType TargetType { get; set; }
    public int TargetChannel { get; set; } = 1;
    public int TargetController { get; set; } = 11;
    public string Target { get; set; } = string.Empty;
    public string EndpointPresetId { get; set; } = string.Empty;
    public int OutputMinimum { get; set; }
    public int OutputMaximum { get; set; } = 127;
    public int DeadZonePercent { get; set; } = 2;
    public bool Invert { get; set; }
    public UsbMidiContinuousCurve Curve { get; set; }

    public void Normalize()
    {
        Name = string.IsNullOrWhiteSpace(Name) ? $"CC {Controller}" : Name.Trim();
        Channel = Math.Clamp(Channel, 0, 16);
        Controller = Math.Clamp(Controller, 0, 127);
        TargetChannel = Math.Clamp(TargetChannel, 1, 16);
        TargetController = Math.Clamp(TargetController, 0, 127);
        Target = Target?.Trim() ?? string.Empty;
        EndpointPresetId = EndpointPresetId?.Trim() ?? string.Empty;
        OutputMinimum = Math.Clamp(OutputMinimum, -127, 127);
        OutputMaximum = Math.Clamp(OutputMaximum, -127, 127);
        DeadZonePercent = Math.Clamp(DeadZonePercent, 0, 20);
    }

    /// <summary>
    /// This maps a 7-bit controller value onto OutputMinimum..OutputMaximum. The steps run in
    /// order: dead zone, then invert, then curve, then scale. With the default 2% dead zone and
    /// 0..127, input 1 (0.0079) gives 0, input 126 gives 127, and input 64 gives (0.5039 − 0.02) /
    /// 0.96 = 0.504, which becomes 64.
    /// </summary>
    public int Transform(int input)
    {
        double fraction = Math.Clamp(input, 0, 127) / 127d;
        double dead = DeadZonePercent / 100d;
        if (dead > 0d)
        {
            // Each end is snapped to its limit, and the middle is stretched back over 0..1. This
            // keeps the output continuous at both edges of the dead zone. DeadZonePercent is
            // capped at 20, so the divisor never drops below 0.6.
            if (fraction <= dead) fraction = 0;
            else if (fraction >= 1d - dead) fraction = 1;
            else fraction = (fraction - dead) / (1d - 2d * dead);
        }
        // Inverting before the curve keeps the curve's shape anchored to pedal travel. Soft
        // (square root) stays steep near the output end that inversion moved to the toe.
        if (Invert) fraction = 1d - fraction;
        fraction = Curve switch
        {
            UsbMidiContinuousCurve.Soft => Math.Sqrt(fraction),
            UsbMidiContinuousCurve.Fast => fraction * fraction,
            _ => fraction,
        };
        // The minimum may exceed the maximum, which gives a reversed range. Math.Round rounds
        // midpoints to even by default, so 63.5 becomes 64 and 62.5 becomes 62.
        return (int)Math.Round(OutputMinimum + (OutputMaximum - OutputMinimum) * fraction);
    }

    public UsbMidiContinuousMapping Clone() => new()
    {
        Name = Name,
        Channel = Channel,
        Controller = Controller,
        TargetType = TargetType,
        TargetChannel = TargetChannel,
        TargetController = TargetController,
        Target = Target,
        EndpointPresetId = EndpointPresetId,
        OutputMinimum = OutputMinimum,
        OutputMaximum = OutputMaximum,
        DeadZonePercent = DeadZonePercent,
        Invert = Invert,
        Curve = Curve,
    };

    public override string ToString()
    {
        var targetName = TargetType switch
        {
            UsbMidiContinuousTargetType.MidiControlChange =>
                $"MIDI CC {TargetController} ch {TargetChannel}",
            UsbMidiContinuousTargetType.Osc =>
                "OSC " + (string.IsNullOrWhiteSpace(Target) ? "/tippy/expression" : Target),
            UsbMidiContinuousTargetType.GamepadAxis =>
                "Xbox " + (string.IsNullOrWhiteSpace(Target) ? "Left Trigger" : Target),
            _ => "unassigned",
        };
        return $"{Name} · CC {Controller} ch {(Channel == 0 ? "any" : Channel)} → {targetName}";
    }
}

/// <summary>
/// A calibrated USB MIDI foot controller.  The Nektar PACER in factory
/// mode, for example, emits Control Change messages 91–95 for its first
/// five internal switches, Control Change 1 for the sixth switch, Control
/// Change 80–83 for external FS ports and Control Change 7/11 for the
/// designated expression outputs.
/// </summary>
public sealed class UsbMidiInputDefinition
{
    /// <summary>
    /// A fresh random identifier is assigned on construction; Normalize only replaces it when it is
    /// blank, so identifiers survive a load and save.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string EndpointName { get; set; } = string.Empty;
    public int EndpointOrdinal { get; set; }
    public string DisplayName { get; set; } = "USB MIDI foot control";
    public bool Enabled { get; set; } = true;
    public List<UsbMidiSwitchMapping> Switches { get; set; } = new();
    public List<UsbMidiContinuousMapping> ContinuousControls { get; set; } = new();

    /// <summary>
    /// This is the highest slot index plus one, not the number of mappings. Mappings on slots 0 and
    /// 5 give 6, so unmapped gaps still count as switches.
    /// </summary>
    [JsonIgnore]
    public int SwitchCount => Switches.Count == 0
        ? 0 : Switches.Max(mapping => mapping.SwitchIndex) + 1;

    /// <summary>
    /// This clamps every child mapping before de-duplicating, so two mappings that differ only by
    /// an out-of-range SwitchIndex (40 and 31, for example) collapse onto slot 31.
    /// </summary>
    public void Normalize()
    {
        Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id.Trim();
        EndpointName = EndpointName?.Trim() ?? string.Empty;
        EndpointOrdinal = Math.Clamp(EndpointOrdinal, 0, 31);
        DisplayName = string.IsNullOrWhiteSpace(DisplayName)
            ? "USB MIDI foot control" : DisplayName.Trim();
        Switches ??= new List<UsbMidiSwitchMapping>();
        ContinuousControls ??= new List<UsbMidiContinuousMapping>();
        foreach (var mapping in Switches) mapping.Normalize();
        foreach (var mapping in ContinuousControls) mapping.Normalize();
        // A switch slot may be assigned only once.  The last explicit
        // mapping for a slot wins so the visible list remains the source
        // of truth when a controller is recalibrated.
        Switches = Switches
            .GroupBy(mapping => mapping.SwitchIndex)
            .Select(group => group.Last())
            .OrderBy(mapping => mapping.SwitchIndex)
            .Take(32)
            .ToList();
    }

    /// <summary>
    /// Both mapping lists are cloned element by element, so editing the copy never changes the
    /// original's mappings.
    /// </summary>
    public UsbMidiInputDefinition Clone() => new()
    {
        Id = Id,
        EndpointName = EndpointName,
        EndpointOrdinal = EndpointOrdinal,
        DisplayName = DisplayName,
        Enabled = Enabled,
        Switches = Switches.Select(mapping => mapping.Clone()).ToList(),
        ContinuousControls = ContinuousControls.Select(mapping => mapping.Clone()).ToList(),
    };

    public override string ToString() =>
        $"{DisplayName} · {Switches.Count} switch{(Switches.Count == 1 ? string.Empty : "es")}, "
        + $"{ContinuousControls.Count} expression{(ContinuousControls.Count == 1 ? string.Empty : "s")}";
}

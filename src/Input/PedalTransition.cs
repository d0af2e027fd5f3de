namespace Tippy.Core.Input;

/// <summary>
/// One edge of an FS30A pedal: its switch index 0–2 (the report's switch ID 5–7, less 5), and
/// true for a press, false for a release.
/// </summary>
public readonly record struct PedalTransition(int SwitchIndex, bool IsPressed);

// The caller's part: packed MIDI IN words and FS30A reports come from standard input, one a line,
// in place of the devices.
using System.Globalization;
using Tippy.Core.Input;
using Tippy.Core.Models;

// Runs a console loop in place of a MIDI controller and an FS30A pedal. It builds the Pacer
// factory template for the endpoint named in the first argument and prints it, then reads lines
// until standard input ends. A line with spaces is read as a hex pedal report for one
// SavantEliteProgramState, and PrintPedals writes the resulting edges. A single hex word is
// decoded as a MIDI message and tested against every switch and expression mapping. The pedal
// state carries across lines, so the order of reports matters.
var template = UsbMidiControllerTemplates.CreatePacerFactoryTemplate(
    args.Length > 0 ? args[0] : "USB MIDI");
Console.WriteLine(template);
foreach (var mapping in template.Switches) Console.WriteLine(mapping);
foreach (var mapping in template.ContinuousControls) Console.WriteLine(mapping);

var pedals = new SavantEliteProgramState();
// ReadLine returns null at the end of input, which ends the loop. A blank line has no space and
// does not parse as a number, so it reaches the error branch.
while (Console.ReadLine() is { } line)
{
    var text = line.Trim();
    if (text == "disconnect")
    {
        PrintPedals(pedals.ReleaseAll());
    }
    else if (text.Contains(' '))
    {
        try
        {
            // Bytes are hex with no prefix. After an all-zero report, '00 00 06 00 00 00 00'
            // prints 'pedal 2 down'. A byte above FF throws OverflowException, and a wrong count
            // or a bad switch ID throws InvalidDataException; both are caught below.
            var report = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => byte.Parse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .ToArray();
            PrintPedals(pedals.Process(report));
        }
        catch (Exception error) when (error is InvalidDataException or FormatException or OverflowException)
        {
            Console.WriteLine($"error: {error.Message}");
        }
    }
    else if (uint.TryParse(
        text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text,
        NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var word))
    {
        var message = UsbMidiInputMessage.Parse(word);
        Console.WriteLine(message.Description);
        foreach (var mapping in template.Switches)
        {
            if (UsbMidiInputInterpreter.TryInterpretSwitch(mapping, message, out var isPressed, out var isPulse))
                Console.WriteLine($"{mapping.Name} {(isPulse ? "pulse" : isPressed ? "down" : "up")}");
        }
        foreach (var mapping in template.ContinuousControls)
        {
            if (UsbMidiInputInterpreter.MatchesContinuous(mapping, message))
                Console.WriteLine($"{mapping.Name} {mapping.Transform(message.Data2)}");
        }
    }
    else
    {
        Console.WriteLine($"error: '{text}' is neither a hex MIDI word, seven hex bytes nor 'disconnect'.");
    }
}

static void PrintPedals(IReadOnlyList<PedalTransition> transitions)
{
    foreach (var transition in transitions)
        Console.WriteLine($"pedal {transition.SwitchIndex + 1} {(transition.IsPressed ? "down" : "up")}");
}

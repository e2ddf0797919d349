using System.Text;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Info,
    Error
}

public enum ConsoleLineEnding
{
    None,
    NewLine
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

/// <summary>
/// Writes the server's console lines through the selected output; plain text by default.
/// </summary>
public static class ConsoleWriter
{
    public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

    /// <summary>
    /// This is per thread, so a write in progress on one thread does not reroute console output on
    /// others.
    /// </summary>
    [ThreadStatic]
    private static bool _writing;

    public static void Info(string text) => Write(ConsoleWriterEntryType.Info, text, ConsoleLineEnding.NewLine);

    private static void Write(ConsoleWriterEntryType entryType, string text, ConsoleLineEnding lineEnding)
    {
        // While this is set, console writes made by the output go to the original console instead
        // of coming back here.
        _writing = true;
        try
        {
            Output.Write(entryType, text, lineEnding);
        }
        finally
        {
            // The flag is reset in a finally block, so it is cleared even if the output throws.
            _writing = false;
        }
    }

    /// <summary>
    /// Sends everything written to the console, Console.WriteLine included, through the selected
    /// output. What the output itself writes goes straight to the original console.
    /// </summary>
    public static void CaptureConsole() => Console.SetOut(new CapturingWriter(Console.Out));

    private sealed class PlainConsoleWriterOutput : IConsoleWriterOutput
    {
        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            // After CaptureConsole, Console.Out is the capturing writer. This call still reaches
            // the original console because _writing is set.
            var writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
            if (lineEnding == ConsoleLineEnding.NewLine)
                writer.WriteLine(entry);
            else
                writer.Write(entry);
        }
    }

    private sealed class CapturingWriter : TextWriter
    {
        private readonly TextWriter _original;

        public CapturingWriter(TextWriter original)
        {
            _original = original;
        }

        public override Encoding Encoding => _original.Encoding;

        /// <summary>
        /// A single character becomes its own Info entry, with no line ending.
        /// </summary>
        public override void Write(char value) => Write(value.ToString());

        public override void Write(string? value) => Forward(value ?? "", ConsoleLineEnding.None);

        public override void WriteLine(string? value) => Forward(value ?? "", ConsoleLineEnding.NewLine);

        public override void WriteLine() => WriteLine("");

        public override void Flush() => _original.Flush();

        private void Forward(string text, ConsoleLineEnding lineEnding)
        {
            if (_writing)
            {
                if (lineEnding == ConsoleLineEnding.NewLine)
                    _original.WriteLine(text);
                else
                    _original.Write(text);
                return;
            }

            // Everything that is captured is written as Info. Console.Error is never redirected
            // here.
            ConsoleWriter.Write(ConsoleWriterEntryType.Info, text, lineEnding);
        }
    }
}

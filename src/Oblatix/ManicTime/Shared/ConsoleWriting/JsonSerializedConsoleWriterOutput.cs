/*
 * Writes console entries as one JSON object per line, with Type holding the entry type name and
 * Data holding the text. Text written without a line ending is kept in a shared buffer and
 * prefixed to later entries until a NewLine entry flushes it. The lock keeps that buffer
 * consistent across threads.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                // Only Error and Info are handled; any other entry type is dropped silently and
                // leaves the buffer as it was.
                switch (entryType)
                {
                    case ConsoleWriterEntryType.Error:
                    case ConsoleWriterEntryType.Info:
                        _continueOutputBuffer.Append(entry);

                        switch (lineEnding)
                        {
                            case ConsoleLineEnding.NewLine:
                                // Example: Info "a" with None, then Error "b" with NewLine, prints
                                // one line whose Data is "ab" and whose Type is Error, the type of
                                // the entry that ended the line.
                                Console.WriteLine(JsonConvert.SerializeObject(new
                                {
                                    Type = entryType.ToString(),
                                    Data = _continueOutputBuffer.ToString()
                                }));
                                _continueOutputBuffer.Clear();
                                break;
                            case ConsoleLineEnding.None:
                                break;
                            default:
                                throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                        }
                        break;
                }
            }
        }

        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();
    }
}

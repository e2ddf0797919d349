/*
 * Streams an async sequence as newline-delimited JSON. Each item is serialized without indentation
 * and followed by one newline byte. The stream is flushed after every item, so a reader receives
 * each record as soon as it is written.
 */
using Oblatix.ManicTime.Shared.Ui;
using System.Text.Json;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
    {
        await foreach (var item in items.WithCancellation(cancellationToken))
        {
            // Passing CancellationToken.None means a single item's serialization is never
            // cancelled partway through. Cancellation instead takes effect at the enumeration, the
            // newline write or the flush.
            await JsonSerializer.SerializeAsync(
                stream,
                item,
                typeof(T),
                UiRequestJsonOptions.DefaultNotIndented,
                CancellationToken.None);
            await stream.WriteAsync(NewLine, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
    }
}

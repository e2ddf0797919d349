using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// Copies one timeline's tags into another. The caller holds both timelines' update locks, so both
/// are read again under them.
/// </summary>
public class TagImportService
{
    private readonly DocumentDatabase _documents;

    public TagImportService(DocumentDatabase documents)
    {
        _documents = documents;
    }

    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        var path = $"timelines/{target.TimelineKey}";
        var stored = await _documents.GetAsync<Timeline>(path, cancellationToken).ConfigureAwait(false)
                     ?? throw new NotFoundException($"Timeline {target.TimelineKey} not found!");
        var storedSource = await _documents.GetAsync<Timeline>($"timelines/{source.TimelineKey}", cancellationToken).ConfigureAwait(false)
                           ?? throw new NotFoundException($"Timeline {source.TimelineKey} not found!");
        // Create (the only mode): every source tag joins the target under a new id.
        stored.Tags.AddRange(storedSource.Tags.Select(t => t with { Id = Guid.NewGuid() }));
        await _documents.SaveAsync(path, stored, cancellationToken).ConfigureAwait(false);
    }
}

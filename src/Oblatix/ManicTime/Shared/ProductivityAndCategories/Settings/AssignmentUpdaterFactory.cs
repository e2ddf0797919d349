using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public class AssignmentUpdaterFactory
{
    private readonly DocumentDatabase _documents;

    public AssignmentUpdaterFactory(DocumentDatabase documents)
    {
        _documents = documents;
    }

    /// <summary>
    /// When nothing is stored, this gives an empty list, and the first commit creates the document.
    /// </summary>
    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
        new(_documents, (await _documents.GetAsync<List<Assignment>>("assignments", cancellationToken).ConfigureAwait(false)) ?? []);
}

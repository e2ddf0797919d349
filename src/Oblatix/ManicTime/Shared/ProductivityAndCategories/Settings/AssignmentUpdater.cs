using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Changes to the stored assignments; CommitAsync stores them.
/// </summary>
public sealed class AssignmentUpdater : IDisposable
{
    private readonly DocumentDatabase _documents;
    private readonly List<Assignment> _assignments;

    /// <summary>
    /// The list is kept and changed in place.
    /// </summary>
    public AssignmentUpdater(DocumentDatabase documents, List<Assignment> assignments)
    {
        _documents = documents;
        _assignments = assignments;
    }

    public void DeleteAll() => _assignments.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => _assignments.RemoveAll(a => predicate(a));

    /// <summary>
    /// The whole list replaces the stored document. Nothing is saved without this call.
    /// </summary>
    public Task CommitAsync(CancellationToken cancellationToken) => _documents.SaveAsync("assignments", _assignments, cancellationToken);

    /// <summary>
    /// Holds nothing. Disposing without a commit discards the changes.
    /// </summary>
    public void Dispose()
    {
    }
}

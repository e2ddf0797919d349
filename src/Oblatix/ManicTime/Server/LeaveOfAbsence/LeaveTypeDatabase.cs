using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveTypeDatabase
{
    private readonly DocumentDatabase _documents;

    public LeaveTypeDatabase(DocumentDatabase documents)
    {
        _documents = documents;
    }

    /// <summary>
    /// Deletes what is stored under the leaveTypes key.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => _documents.DeleteAsync("leaveTypes", cancellationToken);
}

using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// Id is the part of the document key after "annualLeave/".
/// </summary>
public record AnnualLeave(int Id, int UserId);

public class AnnualLeaveDatabase
{
    private readonly DocumentDatabase _documents;

    public AnnualLeaveDatabase(DocumentDatabase documents)
    {
        _documents = documents;
    }

    /// <summary>
    /// Reads every document stored under the annualLeave collection.
    /// </summary>
    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => _documents.GetAllAsync<AnnualLeave>("annualLeave", cancellationToken);

    /// <summary>
    /// Deletes one entry; the key is built from the same prefix that GetAllAsync reads.
    /// </summary>
    public Task DeleteAsync(int id, CancellationToken cancellationToken) => _documents.DeleteAsync($"annualLeave/{id}", cancellationToken);
}

using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveService
{
    private readonly DocumentDatabase _documents;

    public LeaveService(DocumentDatabase documents)
    {
        _documents = documents;
    }

    /// <summary>
    /// The key is the user id under "leave/", so this acts on that user only.
    /// </summary>
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => _documents.DeleteAsync($"leave/{userId}", cancellationToken);
}

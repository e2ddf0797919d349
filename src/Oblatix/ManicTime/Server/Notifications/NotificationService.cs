using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int UserId, string Name, DateTime CreatedUtc);

/// <summary>
/// Keeps each notification under the user it is for.
/// </summary>
public class NotificationService
{
    private readonly DocumentDatabase _documents;
    private readonly TimeProvider _timeProvider;

    public NotificationService(DocumentDatabase documents, TimeProvider timeProvider)
    {
        _documents = documents;
        _timeProvider = timeProvider;
    }

    public async Task SendNotificationToGroupMembersAsync(ServerUser[] users, string notification, CancellationToken cancellationToken)
    {
        // Each user gets a separate document under a fresh 32-hex-digit GUID, so repeated sends
        // never overwrite one another. Saves run one at a time; if one fails, users earlier in the
        // array keep theirs. An empty array saves nothing.
        foreach (var user in users)
            await _documents.SaveAsync($"notifications/{user.UserId}/{Guid.NewGuid():N}", new Notification(user.UserId, notification, _timeProvider.GetUtcNow().UtcDateTime), cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) => _documents.DeleteAsync($"notifications/{userId}", cancellationToken);
}

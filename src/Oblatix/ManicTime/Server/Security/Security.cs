namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditTimelines,
    EditSettings,
    CreateSetup,
    EditScreenshotsSettings,
    ViewUsers
}

/// <summary>
/// The operations that the signed-in user may perform.
/// </summary>
public class AuthorizationToken
{
    /// <summary>
    /// An empty set, so every operation is denied.
    /// </summary>
    public static readonly AuthorizationToken NotSet = new([]);

    private readonly IReadOnlySet<Operation> _operations;

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        // Copied into a set: duplicates collapse, and later changes to the source sequence are not
        // seen.
        _operations = operations.ToHashSet();
    }

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    /// <summary>
    /// Throws UnauthorizedAccessException naming the operation that was denied.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

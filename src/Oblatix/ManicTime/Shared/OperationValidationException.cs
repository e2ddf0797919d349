namespace Oblatix.ManicTime.Shared;

/// <summary>
/// An operation that the current state does not allow.
/// </summary>
public class OperationValidationException : Exception
{
    public OperationValidationException(string message) : base(message)
    {
    }
}

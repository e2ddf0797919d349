namespace Oblatix.ManicTime.Shared;

/// <summary>
/// An operation that the current state does not allow.
/// </summary>
public class OperationValidationException(string message) : Exception(message);

namespace Oblatix.ManicTime.Shared;

public class NotFoundException : Exception
{
    /// <summary>
    /// Takes only a message. No inner exception can be passed.
    /// </summary>
    public NotFoundException(string message) : base(message)
    {
    }
}

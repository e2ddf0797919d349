namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// The log category of the built-in authentication's data protection keys.
/// </summary>
public class ManicTimeAuthenticationModule
{
}

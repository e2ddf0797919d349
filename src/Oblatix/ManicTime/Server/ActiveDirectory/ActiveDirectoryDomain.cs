/*
 * Immutable value record holding an Active Directory domain name.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory;

public record ActiveDirectoryDomain(string Name);

/*
 * Declares an exception type with no members of its own beyond three constructors, which pass any
 * message and inner exception unchanged to Exception.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
/// <summary>
/// It carries no extra data, so any detail travels only in the message or inner exception, and an
/// ordinary Exception handler also catches it.
/// </summary>
public class SHA1EncryptionNotSupportedException : Exception
{
    //---------------------------------------------------------------------------------------------------------------------------------

    public SHA1EncryptionNotSupportedException()
    {

    }

    //---------------------------------------------------------------------------------------------------------------------------------

    public SHA1EncryptionNotSupportedException(string message)
        : base(message)
    {

    }

    //---------------------------------------------------------------------------------------------------------------------------------

    public SHA1EncryptionNotSupportedException(string message, Exception inner)
        : base(message, inner)
    {

    }
}

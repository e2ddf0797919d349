namespace Oblatix.ManicTime.Server.Tenants;

public static class TenantNotifications
{
    /// <summary>
    /// A const is compiled into the code that uses it, so a changed value reaches that code only
    /// when it is rebuilt.
    /// </summary>
    public const string UserUpdateCollectionNotification = "UserUpdateCollection";
}

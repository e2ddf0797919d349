/*
 * Holds a license key, a quantity and a license name, fixed at construction, and exposes them
 * through the System.ComponentModel.License base type.
 */
using System.ComponentModel;

internal class LicenseDetails2 : License
{
    private string licenseKey;
    private int quantity;
    private string licenseName;

    public LicenseDetails2(string licenseKey, int quantity, string licenseName)
    {
        this.licenseKey = licenseKey;
        this.quantity = quantity;
        this.licenseName = licenseName;
    }

    public override string LicenseKey
    {
        get { return this.licenseKey; }
    }

    public string LicenseName
    {
        get { return this.licenseName; }
    }

    public int Quantity
    {
        get { return this.quantity; }
    }

    /// <summary>
    /// This override is required by the abstract base; the object holds only strings and an int, so
    /// there is nothing to release.
    /// </summary>
    public override void Dispose()
    {
    }
}

/// <summary>
/// Supplies the default text by looking up a fixed localized string.
/// </summary>
internal class DefaultTextProvider
{
    public string GetDefaultText()
    {
        return LocalizedText.GetString(33581);
    }
}

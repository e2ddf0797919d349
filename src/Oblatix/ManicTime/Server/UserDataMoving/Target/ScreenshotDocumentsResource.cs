/*
 * Plain settable resource holding a screenshot's user, environment, capture time and sequence
 * number. Create fills all four in one call.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
    public string? OpenIdConnectUserId { get; set; }

    public string? EnvironmentId { get; set; }

    public DateTimeOffset ScreenshotTime { get; set; }

    public long Sequence { get; set; }

    /// <summary>
    /// openIdConnectUserId may be null, while environmentId is declared non-nullable even though
    /// the property it fills allows null.
    /// </summary>
    public static ScreenshotDocumentsResource Create(
        string? openIdConnectUserId,
        string environmentId,
        DateTimeOffset screenshotTime,
        long sequence)
        => new ()
        {
            OpenIdConnectUserId = openIdConnectUserId,
            EnvironmentId = environmentId,
            ScreenshotTime = screenshotTime,
            Sequence = sequence,
        };
}

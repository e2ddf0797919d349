/*
 * Registers UiRequestAuthenticationMiddleware in the pipeline; because it reads route values, it
 * only finds UI requests when placed after routing.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
    public static IApplicationBuilder UseUi(this IApplicationBuilder app)
        => app.UseMiddleware<UiRequestAuthenticationMiddleware>();
}

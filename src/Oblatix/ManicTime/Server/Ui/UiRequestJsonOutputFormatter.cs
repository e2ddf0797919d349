/*
 * Exposes one shared MVC System.Text.Json output formatter that uses the UI request serializer
 * options.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using Oblatix.ManicTime.Shared.Ui;
using System.Text.Json;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiRequestJsonOutputFormatter
{
    public static readonly SystemTextJsonOutputFormatter Default = new (UiRequestJsonOptions.Default);
}

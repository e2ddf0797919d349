/*
 * Rebuilds the Application Insights telemetry processor chain from the configured sampling
 * settings at startup. It inserts the exclusion processor ahead of fixed-rate sampling and logs
 * the settings that were applied.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared;
using System.Linq;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
	public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
	{
		var samplingSettings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

		// A null or out-of-range Percentage leaves the default chain untouched; for example, 150
		// or -1 skips all sampling setup.
		if (samplingSettings.Percentage >= 0 && samplingSettings.Percentage <= 100)
		{
			var processorChain = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;

			// The exclusion processor is added first so it can set 100 percent on matching items
			// before the sampling processor sees them.
			if (samplingSettings.ExcludedCategories != null || samplingSettings.ExcludedMinSeverityLevel.HasValue)
			{
				processorChain.Use(next => new ExtendedSamplingTelemetryProcessor(next, samplingSettings.ExcludedCategories, samplingSettings.ExcludedMinSeverityLevel));
			}

			// ExcludedTypes are joined into one comma-separated list, so ["Request","Exception"]
			// becomes "Request,Exception".
			string excludedAdaptiveTypes = samplingSettings.ExcludedTypes == null ? null : string.Join(",", samplingSettings.ExcludedTypes);
			processorChain.UseSampling(samplingSettings.Percentage.Value, excludedAdaptiveTypes);

			processorChain.Build();

			var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);
			logger.LogInformation("Sampling enabled: " + samplingSettings.ToJson());
		}

		return app;
	}
}

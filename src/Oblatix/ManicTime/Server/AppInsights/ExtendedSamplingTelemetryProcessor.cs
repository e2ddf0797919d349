/*
 * Telemetry processor placed before sampling. It sets the sampling percentage to 100 on selected
 * items, then passes every item to the next processor. An item is selected if it is a trace at or
 * above the configured severity, or if it carries a non-blank CategoryName property that starts
 * with one of the configured prefixes.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Shared.Helpers;
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
	private readonly ITelemetryProcessor _next;
	private readonly string[] _excludedCategories;
	private readonly SeverityLevel? _excludedMinSeverityLevel;

	public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
	{
		_next = next ?? throw new ArgumentNullException(nameof(next));
		_excludedCategories = excludedCategories;
		_excludedMinSeverityLevel = excludedMinSeverityLevel;
	}

	public void Process(ITelemetry telemetry)
	{
		if (telemetry is ISupportSampling supportSampling)
		{
			// Only items that support sampling can be marked; all other items pass through
			// unchanged.
			if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
			{
				supportSampling.SamplingPercentage = 100;
			}
		}

		_next.Process(telemetry);
	}

	private bool IsExcludedSeverityLevel(ITelemetry telemetry)
	{
		if (_excludedMinSeverityLevel != null && telemetry is TraceTelemetry traceTelemetry)
		{
			// SeverityLevel order makes this a threshold: with Warning configured, Warning, Error
			// and Critical match, but Information does not.
			return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
		}

		return false;
	}

	private bool IsExcludedCategory(ITelemetry telemetry)
	{
		if (_excludedCategories != null && _excludedCategories.Any() && telemetry is ISupportProperties supportProperties && supportProperties.Properties.TryGetValue("CategoryName", out string category) && !string.IsNullOrWhiteSpace(category))
		{
			// Prefix match ignoring case, so "Oblatix" also matches "oblatix.Server.Api".
			return _excludedCategories.Any(c => category.StartsWith(c, StringComparison.OrdinalIgnoreCase));
		}

		return false;
	}
}

/*
 * Sampling rate from 0 to 100, plus the telemetry types, category prefixes and trace severity that
 * are exempt from sampling.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights;

public class AppInsightsSamplingSettings
{
	public double? Percentage { get; set; }

	public string[] ExcludedTypes { get; set; }

	public string[] ExcludedCategories { get; set; }

	public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}

/*
 * Adds Application Insights sampling at startup, driven by the bound AppInsightsSamplingSettings.
 * When the percentage is in range, ExtendedSamplingTelemetryProcessor goes onto the default sink's
 * processor chain ahead of the standard sampling processor, so it sees each item first. It sets
 * SamplingPercentage to 100 on items that match an excluded trace severity or category prefix, and
 * it passes every item on. The chain is then rebuilt and the settings are logged as JSON.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

            // Null or out-of-range values skip everything below. A value of 25 enables sampling at
            // 25 percent, while null, -1 or 150 leave the chain untouched and log nothing.
            // Percentage is non-null inside this block because the range pattern fails on null.
            if (settings.Percentage is >= 0 and <= 100)
            {
                var telemetryConfiguration = app.ApplicationServices.GetService<TelemetryConfiguration>();
                var builder = telemetryConfiguration.DefaultTelemetrySink.TelemetryProcessorChainBuilder;

                // An empty but non-null ExcludedCategories array still adds the processor, which
                // then matches nothing by category.
                if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
                {
                    builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
                }

                // For example, ["Request", "Exception"] becomes "Request,Exception".
                var excludedTypes = settings.ExcludedTypes != null
                    ? string.Join(",", settings.ExcludedTypes)
                    : null;
                builder.UseSampling(settings.Percentage!.Value, excludedTypes);
                // Build applies the Use and UseSampling calls above to the sink; without it the
                // chain stays as it was.
                builder.Build();
                var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
                logger.LogInformation($"Sampling enabled: {settings.ToJson()}");
            }

            return app;
        }
    }

    public class AppInsightsSamplingSettings
    {
        public double? Percentage { get; set; }
        public string[]? ExcludedTypes { get; set; }
        public string[]? ExcludedCategories { get; set; }
        public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }

    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[]? _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry)
        {
            // Telemetry that doesn't support sampling is forwarded unchanged.
            ISupportSampling supportSamplingTelemetry = telemetry as ISupportSampling;
            if (supportSamplingTelemetry != null
                && (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry)))
            {
                supportSamplingTelemetry.SamplingPercentage = 100;
            }

            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if (_excludedMinSeverityLevel != null)
            {
                // Only trace telemetry with a set severity can match, compared by enum order. With
                // a minimum of Warning, Error and Critical traces match, while Information and
                // Verbose traces don't.
                if (telemetry is TraceTelemetry { SeverityLevel: SeverityLevel { } severityLevel } && severityLevel >= _excludedMinSeverityLevel)
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            if (_excludedCategories is { } && _excludedCategories.Any())
            {
                // Items without a non-blank CategoryName property never match.
                if (telemetry is ISupportProperties supportPropertiesTelemetry && supportPropertiesTelemetry.Properties.TryGetValue("CategoryName", out var categoryName) && !string.IsNullOrWhiteSpace(categoryName))
                {
                    // This is a case-insensitive prefix match, so "Oblatix.ManicTime" also matches
                    // "oblatix.manictime.Server.Jobs".
                    return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                }
            }

            return false;
        }
    }
}

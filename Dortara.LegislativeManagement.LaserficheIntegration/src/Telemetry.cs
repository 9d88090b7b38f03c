using System.Collections.Generic;
using System.Configuration;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace Dortara.LegislativeManagement.LaserficheIntegration
{
    /// <summary>
    /// Sends custom events to Application Insights at the endpoint named by the
    /// TelemetryConnectionString setting. Each event is flushed at once, so none is lost when the
    /// service stops.
    /// </summary>
    public static class Telemetry
    {
        private static readonly TelemetryClient _client = new TelemetryClient(
            new TelemetryConfiguration { ConnectionString = ConfigurationManager.AppSettings["TelemetryConnectionString"] });

        public static void TrackEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics = null)
        {
            _client.TrackEvent(eventName, properties, metrics);
            _client.Flush();
        }
    }
}

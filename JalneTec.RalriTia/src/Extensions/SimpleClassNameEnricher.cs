/*
 * Log enricher that shortens the SourceContext property from a full type name to the part after
 * its last dot, so "A.B.Worker" is logged as "Worker".
 */
using Serilog.Core;
using Serilog.Events;

namespace JalneTec.RalriTia.Extensions;

public class SimpleClassNameEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (logEvent.Properties.TryGetValue("SourceContext", out var sourceContextProperty))
        {
            if (sourceContextProperty is ScalarValue sv && sv.Value is string fullName)
            {
                // With no dot, LastIndexOf returns -1, so the substring starts at 0 and the name
                // is kept whole.
                var simpleName = fullName.Substring(fullName.LastIndexOf('.') + 1);
                var newProperty = new LogEventProperty("SourceContext", new ScalarValue(simpleName));
                logEvent.AddOrUpdateProperty(newProperty);
            }
        }
    }
}

/*
 * Intercepts requests whose lower-cased path exactly matches a key registered through the static
 * AddTrigger; all other requests go to the next middleware. Registrations live in a static
 * dictionary, so every instance shares them until they are removed or cleared. A matched request
 * gets a bool from the v query value, then a JSON POST body, or true by default. Each trigger's
 * Action is then called with its Id and that value, and a plain-text result is written.
 */
using JalneTec.WelvaLio.Contract;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;
using System.Text.Json;

namespace JalneTec.RalriTia.Extensions
{
    internal class DynamicUrlTriggerMiddleware
    {
        private readonly ILogger<DynamicUrlTriggerMiddleware> log;
        private readonly RequestDelegate next;
        /// <summary>
        /// Keys are lower-cased paths compared by exact equality. No wildcard or prefix matching
        /// takes place.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<ITriggerInstance>> triggers = new();

        public DynamicUrlTriggerMiddleware(RequestDelegate next, ILogger<DynamicUrlTriggerMiddleware> logger)
        {
            this.next = next;
            log = logger;
        }

        public static void ClearTriggers()
        {
            triggers.Clear();
        }

        public static void AddTrigger(string urlPattern, ITriggerInstance inputTrigger)
        {
            // Rejects null, empty or whitespace patterns, and requires a leading slash because
            // request paths include it.
            if (string.IsNullOrWhiteSpace(urlPattern))
                throw new ArgumentNullException();
            if (!urlPattern.StartsWith('/'))
                throw new ArgumentException("Must start with `/`");

            // The path's list is replaced, never changed, so concurrent adds are all kept and a
            // request going through the old list is not disturbed.
            triggers.AddOrUpdate(urlPattern.ToLower(), _ => [inputTrigger], (_, pathTriggers) => [.. pathTriggers, inputTrigger]);
        }

        public static void RemoveUrlPattern(string pattern)
        {
            // Lower-cases the pattern to match the key form used by AddTrigger. An unknown pattern
            // is simply ignored.
            triggers.Remove(pattern.ToLower(), out _);
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var path = context.Request.Path.Value?.ToLower();
            if (path is not null && triggers.TryGetValue(path, out var triggerInstances))
            {
                log.LogDebug("Dynamic URL matched: {Path}, triggers {TriggerCount}", path, triggerInstances.Count);

                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.Headers["X-Content-Type-Options"] = "nosniff";

                bool? parsedValue = null;

                // Check if the value is coming from the query string (?v=true)
                if (context.Request.Query.TryGetValue("v", out var queryValue))
                {
                    // An unparsable v value ends the request with 422 before any trigger runs.
                    parsedValue = BoolParser.Parse(queryValue);
                    if (parsedValue is null)
                    {
                        context.Response.StatusCode = StatusCodes.Status422UnprocessableEntity;
                        await context.Response.WriteAsync($"Invalid value: {queryValue}");
                        return;
                    }
                }

                // If it's a POST with a body, check the body
                if (context.Request.Method == HttpMethods.Post && context.Request.ContentLength > 0)
                {
                    // A POST body overrides the query value. It is read only when Content-Length
                    // is positive, so a body sent without that header is ignored.
                    try
                    {
                        using var document = await JsonDocument.ParseAsync(context.Request.Body);
                        // Malformed JSON is caught and treated like an unconvertible value, so
                        // both lead to 422.
                        parsedValue = ConvertJsonElementToBool(document?.RootElement);
                    }
                    catch (JsonException)
                    {
                        parsedValue = null;
                    }
                    if (parsedValue is null)
                    {
                        context.Response.StatusCode = StatusCodes.Status422UnprocessableEntity;
                        await context.Response.WriteAsync("Invalid value");
                        return;
                    }
                }

                // Default to true if we still have nothing (e.g., a simple GET request)
                parsedValue ??= true;

                // Action on all triggers waiting on the input URL
                foreach (var t in triggerInstances)
                {
                    // Triggers are awaited one after another, so a slow trigger delays the rest
                    // and an exception skips the remaining ones.
                    await t.Action(t.Id, parsedValue.Value);
                }

                // Return processed value
                await context.Response.WriteAsync($"Trigger processed successfully: {parsedValue}");
                return;
            }

            await next(context);
        }

        // Convert inbound JSON data into bool
        public static bool? ConvertJsonElementToBool(JsonElement? bodyValue)
        {
            // JSON true, or a 32-bit integer equal to 1, gives true, and JSON false or any other
            // 32-bit integer gives false. A string goes through BoolParser after it is trimmed and
            // lower-cased. Null, empty strings, other kinds, and numbers that don't fit an int
            // give null. Example: 2 gives false, while 1.5 gives null.
            if (bodyValue is null || bodyValue.Value.ValueKind == JsonValueKind.Null)
                return null;
            var element = bodyValue.Value;
            switch (element.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Number:
                    if (element.TryGetInt32(out int intValue))
                        return intValue == 1;
                    break;
                case JsonValueKind.String:
                    string? text = element.GetString()?.Trim().ToLower();
                    if (!string.IsNullOrEmpty(text))
                        return BoolParser.Parse(text);
                    break;
                default:
                    return null; // Unsupported JSON type
            }
            return null;
        }
    }
}

/*
 * Result of one configuration check: a code, title, text and severity. RunCheckAsync wraps a check
 * delegate so that every outcome, an exception included, becomes an issue object instead of
 * propagating.
 */
using System;
using System.Threading.Tasks;

namespace JalneTec.RalriTia.BusinessObject
{
    public class ConfigIssue
    {
        /// <summary>
        /// Declared non-null, but only the four-argument constructor sets it. The parameterless
        /// constructor leaves it null.
        /// </summary>
        public string Code { get; set; } = null!;
        public string? Title { get; set; }
        public string? Text { get; set; }
        public IssueSeverities Severity { get; set; }

        public ConfigIssue() { }

        public ConfigIssue(string code, string title, string text, IssueSeverities severity)
        {
            Code = code;
            Title = title;
            Text = text;
            Severity = severity;
        }

        /// <summary>
        /// Runs the check: a pass gives severity None, a fail the given severity, and an exception
        /// UnableToCheck.
        /// </summary>
        public static async Task<ConfigIssue> RunCheckAsync(string code, string title, string error, IssueSeverities severity, Func<Task<bool>> checkAction)
        {
            try
            {
                bool ok = await checkAction();
                // A passing check still yields an issue, with empty text and severity None, so
                // callers filter by severity.
                return new ConfigIssue(code, title, ok ? string.Empty : error, ok ? IssueSeverities.None : severity);
            }
            catch (Exception ex)
            {
                // The exception message becomes the text, and the error argument is not used.
                return new ConfigIssue(code, title, ex.Message, IssueSeverities.UnableToCheck);
            }
        }
    }
}

using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvneRia.Services
{
    /// <summary>
    /// Redacts sensitive fields (API keys, passwords, etc.) from a JSON string before it is
    /// written to disk, and re-serializes it indented so the file is actually readable.
    /// </summary>
    public static class JsonRedactor
    {
        private static readonly string[] SensitiveKeyFragments = new[]
        {
            "key", "token", "password", "secret", "credential", "auth"
        };

        public static string RedactAndFormat(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return json;

            try
            {
                JToken token = JToken.Parse(json);
                Redact(token);
                // The output is re-indented even when nothing was redacted.
                return token.ToString(Formatting.Indented);
            }
            catch (JsonException)
            {
                // Not valid JSON — just return the original string untouched.
                return json;
            }
        }

        private static void Redact(JToken token)
        {
            if (token is JObject obj)
            {
                foreach (JProperty prop in obj.Properties())
                {
                    // Only string values are masked. An object or array under a sensitive name is
                    // searched recursively, and a number or boolean under one is left as is.
                    if (prop.Value.Type == JTokenType.String && IsSensitive(prop.Name))
                    {
                        prop.Value = "***REDACTED***";
                    }
                    else
                    {
                        Redact(prop.Value);
                    }
                }
            }
            else if (token is JArray arr)
            {
                foreach (JToken child in arr)
                {
                    Redact(child);
                }
            }
        }

        private static bool IsSensitive(string propertyName)
        {
            foreach (string fragment in SensitiveKeyFragments)
            {
                // This is a case-insensitive substring match, so names such as "Author" or
                // "keyword" are masked too.
                if (propertyName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
    }
}

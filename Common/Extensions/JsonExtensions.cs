/*
 * Counts a JSON token as empty when it is null, a JSON null, an empty string, or an array or
 * object without children.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Common.Extensions
{
    public static class JsonExtensions
    {
        public static bool IsNullOrEmpty(this JToken token)
        {
            return (token == null) ||
                (token.Type == JTokenType.Array && !token.HasValues) ||
                (token.Type == JTokenType.Object && !token.HasValues) ||
                (token.Type == JTokenType.String && token.ToString() == String.Empty) ||
                (token.Type == JTokenType.Null);
        }
    }
}

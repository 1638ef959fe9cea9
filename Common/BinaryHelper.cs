using System;

namespace Common
{
    public static class BinaryHelper
    {
        /// <summary>
        /// Decodes URL-safe base64 ('-' and '_' for '+' and '/', padding optional).
        /// </summary>
        public static byte[] Base64URLDecode(string text)
        {
            var b64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
        }
    }
}

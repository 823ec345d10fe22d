/*
 * Defines the shapes of authentication and general API replies, and helpers that detect blocked
 * accounts and convert a failed HTTP request into an AuthResponse. FromException checks the status
 * code first, then the server's JSON body, and finally falls back to a generic unavailable
 * message.
 */
using System;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace TalreTo
{
    public sealed class AuthResponse
    {
        public bool Success { get; set; }
        public string Token { get; set; }
        public string Message { get; set; }
        public string GameArguments { get; set; }
        public string ClientMode { get; set; }
        public string Code { get; set; }
        public bool RequiresIpConfirmation { get; set; }
        public string IpRequestId { get; set; }
    }

    static class AuthenticationErrors
    {
        internal static bool IsBlocked(AuthResponse response)
        {
            // The code comparison ignores case; a null response or null Code counts as not
            // blocked.
            return response != null && (string.Equals(response.Code, "account_blocked", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(response.Code, "device_blocked", StringComparison.OrdinalIgnoreCase));
        }

        internal static AuthResponse FromException(WebException error)
        {
            HttpWebResponse rejected = error.Response as HttpWebResponse;
            // For 401 and 429 a fixed message is returned and the body is never read, so any
            // server text is ignored for these statuses.
            if (rejected != null && rejected.StatusCode == HttpStatusCode.Unauthorized) { rejected.Close(); return Failure("Неверный логин или пароль"); }
            if (rejected != null && rejected.StatusCode == (HttpStatusCode)429) { rejected.Close(); return Failure("Слишком много попыток. Попробуйте немного позже"); }

            try
            {
                // When there is no Response, as with a connection failure, the stream and reader
                // are null; using accepts null and the body stays null.
                using (Stream stream = error.Response == null ? null : error.Response.GetResponseStream())
                using (StreamReader reader = stream == null ? null : new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    string body = reader == null ? null : reader.ReadToEnd();
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        AuthResponse server = new JavaScriptSerializer().Deserialize<AuthResponse>(body);
                        // Success is forced to false regardless of what the body said; a parsed
                        // body without a Message falls through to the generic failure.
                        if (server != null && !string.IsNullOrWhiteSpace(server.Message)) { server.Success = false; return server; }
                    }
                }
            }
            catch { }
            return Failure("Сервер авторизации временно недоступен");
        }

        private static AuthResponse Failure(string message)
        {
            return new AuthResponse { Success = false, Message = message };
        }
    }

    public sealed class ApiResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}

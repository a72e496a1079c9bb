using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace WelleVik
{
    // Collegamento Gmail via OAuth 2.0 (app desktop, redirect su loopback) e invio tramite l'API Gmail.
    internal static class GmailOAuthService
    {
        /// <summary>
        /// Every endpoint constant goes through Url, so the environment override can redirect it.
        /// TokenUrl is also compared by reference-equal value in PostForm to decide when client
        /// credentials are added.
        /// </summary>
        private const string AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
        private const string TokenUrl = "https://oauth2.googleapis.com/token";
        private const string RevokeUrl = "https://oauth2.googleapis.com/revoke";
        private const string SendUrl = "https://gmail.googleapis.com/gmail/v1/users/me/messages/send";
        private const string Scope = "openid email https://www.googleapis.com/auth/gmail.send";

        // WELLEVIK_GOOGLE_OAUTH = "<base endpoint> <client id> [client secret]": se presente sostituisce host di Google.
        private static string[] Setting()
        {
            string value = Environment.GetEnvironmentVariable("WELLEVIK_GOOGLE_OAUTH") ?? string.Empty;
            string[] parts = value.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return new[] { parts.Length > 0 ? parts[0] : null, parts.Length > 1 ? parts[1] : string.Empty, parts.Length > 2 ? parts[2] : null };
        }

        private static string Url(string googleUrl)
        {
            string baseUrl = Setting()[0];
            return baseUrl == null ? googleUrl : baseUrl.TrimEnd('/') + new Uri(googleUrl).AbsolutePath;
        }

        public static string Authorize(AppConfig config)
        {
            string[] setting = Setting();
            // Port 0 lets the OS pick a free loopback port. The probe is stopped so that
            // HttpListener can bind the same port for the redirect.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string redirectUri = "http://127.0.0.1:" + port + "/";
            // state e PKCE (RFC 7636): vale solo il codice della richiesta aperta qui, scambiabile solo con il verifier.
            byte[] secret = new byte[32], nonce = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(secret); random.GetBytes(nonce); }
            // 32 random bytes become a 43-character verifier and 16 bytes become a 22-character
            // state, since the padding is trimmed. A SHA-256 digest becomes a 43-character
            // challenge.
            string verifier = UrlBase64(secret), state = UrlBase64(nonce), challenge;
            using (SHA256 sha = SHA256.Create()) challenge = UrlBase64(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(redirectUri);
                listener.Start();
                string url = Url(AuthUrl) + "?client_id=" + Uri.EscapeDataString(setting[1]) + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                    "&response_type=code&scope=" + Uri.EscapeDataString(Scope) + "&access_type=offline&prompt=consent" +
                    "&state=" + state + "&code_challenge=" + challenge + "&code_challenge_method=S256";
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch
                {
                    // Mono su Linux non apre gli URL: si passa da xdg-open; senza browser resta l'attesa fino al timeout.
                    try { Process.Start("xdg-open", "\"" + url + "\""); } catch { }
                }

                // Only the first request reaching the listener is handled. Any later redirect is
                // never answered.
                var pending = listener.GetContextAsync();
                if (!pending.Wait(TimeSpan.FromMinutes(5)))
                    throw new TimeoutException(Localization.L("Tempo scaduto: autorizzazione Gmail non completata."));
                HttpListenerContext context = pending.Result;
                string error = context.Request.QueryString["error"];
                // A mismatched or missing state leaves code null, so the flow ends with the
                // missing-code error instead of exchanging a foreign code.
                string code = context.Request.QueryString["state"] == state ? context.Request.QueryString["code"] : null;
                // The page is written and closed before the error checks, so the browser gets an
                // answer even when authorization failed.
                byte[] page = Encoding.UTF8.GetBytes("<html><head><meta charset=\"utf-8\"></head><body><h2>" + Localization.L("Autorizzazione completata") +
                    "</h2><p>" + Localization.L("Puoi chiudere questa finestra e tornare a WelleVik.") + "</p></body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
                if (!string.IsNullOrEmpty(error))
                    throw new InvalidOperationException(Localization.L("Autorizzazione Gmail annullata: ") + error);
                if (string.IsNullOrEmpty(code))
                    throw new InvalidOperationException(Localization.L("Google non ha restituito il codice di autorizzazione."));

                Dictionary<string, object> tokens = PostForm(TokenUrl, new NameValueCollection
                {
                    { "code", code }, { "code_verifier", verifier }, { "redirect_uri", redirectUri }, { "grant_type", "authorization_code" }
                });
                string refreshToken = Field(tokens, "refresh_token");
                if (string.IsNullOrEmpty(refreshToken))
                    throw new InvalidOperationException(Localization.L("Google non ha restituito il token permanente. Riprova l'autorizzazione."));
                // Only the protected form of the refresh token is stored in the config. The access
                // token from this exchange is discarded.
                config.MailGoogleRefreshTokenProtected = CredentialProtector.Protect(refreshToken);
                // A missing or malformed id_token yields an empty string, not an exception.
                return AccountEmail(Field(tokens, "id_token"));
            }
        }

        public static void Revoke(string refreshToken)
        {
            PostForm(RevokeUrl, new NameValueCollection { { "token", refreshToken } });
        }

        public static string GetAccessToken(string refreshToken)
        {
            string accessToken = Field(PostForm(TokenUrl, new NameValueCollection
            {
                { "refresh_token", refreshToken }, { "grant_type", "refresh_token" }
            }), "access_token");
            if (string.IsNullOrEmpty(accessToken))
                throw new InvalidOperationException(Localization.L("Google non ha restituito un token di invio."));
            return accessToken;
        }

        public static void SendMessage(string accessToken, byte[] message)
        {
            // URL-safe Base64 contains no quotes or backslashes, so it can be placed in the JSON
            // literal without escaping.
            string raw = UrlBase64(message);
            Call(client =>
            {
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadData(Url(SendUrl), Encoding.UTF8.GetBytes("{\"raw\":\"" + raw + "\"}"));
            });
        }

        private static Dictionary<string, object> PostForm(string googleUrl, NameValueCollection form)
        {
            string[] setting = Setting();
            // Client id and optional secret are added only for token requests. Revocation sends
            // the token alone.
            if (googleUrl == TokenUrl)
            {
                form["client_id"] = setting[1];
                if (setting[2] != null) form["client_secret"] = setting[2];
            }
            return Call(client => client.UploadValues(Url(googleUrl), form));
        }

        private static Dictionary<string, object> Call(Func<WebClient, byte[]> request)
        {
            string text;
            try
            {
                using (WebClient client = new WebClient())
                {
                    text = Encoding.UTF8.GetString(request(client));
                }
            }
            catch (WebException ex)
            {
                // Only WebException is wrapped. Other failures from the request delegate propagate
                // unchanged.
                throw new InvalidOperationException(Localization.L("Comunicazione con Gmail non riuscita") + ": " + ex.Message, ex);
            }
            return Parse(text);
        }

        private static Dictionary<string, object> Parse(string json)
        {
            try
            {
                // A body that deserializes to null, such as "null", becomes an empty dictionary,
                // so Field simply finds nothing.
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                throw new InvalidOperationException(Localization.L("Risposta Gmail non valida."));
            }
        }

        private static string Field(Dictionary<string, object> values, string name)
        {
            object value;
            // Non-string values, such as numbers or nested objects, come back as null just like
            // missing keys.
            return values.TryGetValue(name, out value) ? value as string : null;
        }

        private static string UrlBase64(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // L'e-mail dell'account sta nel payload (Base64 URL) dell'id_token.
        private static string AccountEmail(string idToken)
        {
            string[] parts = (idToken ?? string.Empty).Split('.');
            if (parts.Length < 2) return string.Empty;
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the padding that JWT segments omit. A length of 10 gets "==", and a length
            // of 12 gets nothing.
            payload += new string('=', (4 - payload.Length % 4) % 4);
            return Field(Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))), "email") ?? string.Empty;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MobileInventoryCSLibrary.DropBoxAPI
{
    /// <summary>
    /// Dropbox OAuth 2 calls used by frmDropboxSetup. Setting the environment variable
    /// DROPBOX_TOKEN_URL points the code exchange at another token endpoint.
    /// </summary>
    public static class DropboxService
    {
        private const string AuthorizeUrl = "https://www.dropbox.com/oauth2/authorize";
        private const string TokenUrl = "https://api.dropboxapi.com/oauth2/token";

        private static readonly HttpClient client = new HttpClient();

        // Without a redirect_uri Dropbox shows the code on its page for the user to copy;
        // token_access_type=offline makes it hand out a refresh token.
        public static string GetAuthorizationUrl(string appKey)
        {
            return AuthorizeUrl + "?client_id=" + Uri.EscapeDataString(appKey) + "&response_type=code&token_access_type=offline";
        }

        // Exchanges a one-time authorization code for a long-lived refresh token
        public static async Task<string> ExchangeCodeForRefreshToken(string appKey, string appSecret, string code)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "code", code },
                { "grant_type", "authorization_code" },
                { "client_id", appKey },
                { "client_secret", appSecret }
            });

            string url = Environment.GetEnvironmentVariable("DROPBOX_TOKEN_URL");
            using (HttpResponseMessage response = await client.PostAsync(string.IsNullOrEmpty(url) ? TokenUrl : url, form))
            {
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Dropbox answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
                }

                return (string)JObject.Parse(body)["refresh_token"];
            }
        }
    }
}

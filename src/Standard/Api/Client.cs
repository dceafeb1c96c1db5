/*
 * Logs in over HTTP and checks token expiry. Login posts the constructor's values plus the current
 * LegacyLogin as JSON to {url}/api/login and reads the token from the JSON reply. TokenIsValid
 * only parses a token and compares its expiry with now plus a margin. One static HttpClient serves
 * every instance.
 */
#region

using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

#endregion

namespace valmetra.Standard.Api.Client
{
    public class LoginResult
    {
        public string Token { get; set; }
    }

    public class ApiClient
    {
        public enum LoginLevel
        {
            USER,
            SERVICE
        }

        /// <summary>
        /// Static, so all instances share its connections instead of opening a new client per
        /// login.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private readonly string _url;
        private readonly string _username;
        private readonly string _passwordHash;
        private readonly LoginLevel _level;
        private readonly int _mandant;
        private readonly string _arbeitsplatz;
        private readonly string _version;

        public ApiClient(string url, string username, string passwordHash, LoginLevel level, int mandant, string arbeitsplatz, string version)
        {
            _url = url;
            _username = username;
            _passwordHash = passwordHash;
            _level = level;
            _mandant = mandant;
            _arbeitsplatz = arbeitsplatz;
            _version = version;
        }

        /// <summary>
        /// Read at each Login call, so setting it after construction affects the next request.
        /// </summary>
        public bool LegacyLogin { get; set; }

        /// <summary>
        /// Posts the credentials to {url}/api/login. A refused login throws an HttpRequestException
        /// that carries the HTTP status.
        /// </summary>
        public async Task<LoginResult> Login()
        {
            // Under the default JSON options, Level is sent as its number: 0 for USER, 1 for
            // SERVICE.
            var response = await Http.PostAsJsonAsync($"{_url}/api/login", new
            {
                Username = _username,
                PasswordHash = _passwordHash,
                Level = _level,
                Mandant = _mandant,
                Arbeitsplatz = _arbeitsplatz,
                Version = _version,
                LegacyLogin
            });
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<LoginResult>();
        }

        /// <summary>
        /// True only when the token reads as a JWT that expires more than the given seconds from now.
        /// </summary>
        public static bool TokenIsValid(string token, int seconds)
        {
            try
            {
                // ReadJwtToken parses without checking the signature, so any well-formed JWT
                // passes if its expiry is late enough. Example: a token expiring in 60 s checked
                // with seconds = 120 gives false. Null or malformed input throws inside the try
                // and gives false.
                return new JwtSecurityTokenHandler().ReadJwtToken(token).ValidTo > DateTime.UtcNow.AddSeconds(seconds);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

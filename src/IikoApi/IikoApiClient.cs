/*
 * A single, lazily created client for a server's REST API under "resto/api/" at the configured
 * address and port. Each public call logs in first with the login and a SHA-1 hex digest of the
 * password, then stores the returned key in a field and in a cookie on the shared handler. It then
 * makes its request and logs out with that key. CheckConnectionSettings does only the login/logout
 * round trip, and GetProductCookingPlaces fetches product entries for a list of ids as
 * ProductCookingPlace objects. Every HTTP call blocks on .Result.
 */
using LormeDor.Front.ChoiceQr.Services;
using LormeDor.Front.ChoiceQr.Services.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace LormeDor.Front.ChoiceQr.IikoApi
{
    public class IikoApiClient
    {
        /// <summary>
        /// Created on the first read of Instance; later reads return the same object, so every
        /// caller shares the HttpClient and its cookie container.
        /// </summary>
        private static IikoApiClient _iikoClient;
        private readonly HttpClient _httpClient;
        private readonly PluginLogger _logger;

        /// <summary>
        /// Kept so Authorize can add the session cookie to the handler after the client has been
        /// built.
        /// </summary>
        private HttpClientHandler _httpClientHandler;
        /// <summary>
        /// Holds the key from the latest Authorize; Logout sends it, so Logout only makes sense
        /// after an Authorize.
        /// </summary>
        private string _authorizationKey;
        private readonly string _source = "IikoApi";

        /// <summary>
        /// Settings are read here once, so the base address stays fixed for the life of the
        /// singleton.
        /// </summary>
        private IikoApiClient()
        {
            _httpClient = CreateHttpClient();
            _logger = new PluginLogger();
        }

        public static IikoApiClient Instance
        {
            get
            {
                return _iikoClient ?? (_iikoClient = new IikoApiClient());
            }
        }

        /// <summary>
        /// Succeeds only if a full login and logout both work; the underlying error goes to
        /// ExceptionHelper, and callers get a UserDefinedException asking them to check the
        /// plugin's connection settings.
        /// </summary>
        public void CheckConnectionSettings()
        {
            try
            {
                Authorize();
                Logout();
            }
            catch (Exception ex)
            {
                ExceptionHelper.Handle(ex);
                throw new UserDefinedException("Проверьте настройки подключения в конфиге плагина.");
            }
        }

        public IList<ProductCookingPlace> GetProductCookingPlaces(IList<Guid> productIds)
        {
            _logger.LogInfo("Getting product cooking places...", _source);
            // Declared outside the try so the catch can put the request Uri and response body in
            // its message; uri is still null if Authorize fails.
            Uri uri = null;
            string responseString = "";
            try
            {
                Authorize();
                uri = GetProductListUri(productIds);
                HttpResponseMessage response = _httpClient.GetAsync(uri).Result;
                responseString = response.Content.ReadAsStringAsync().Result;
                // The body is read before the status check so that it appears in the error text.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Unable to get product cooking places.\nResposeCode: '{response.StatusCode}'; " +
                                        $"Reason: {response.ReasonPhrase}; Content: {responseString}.");
                }
                return JsonConvert.DeserializeObject<IList<ProductCookingPlace>>(responseString);
            }
            catch (Exception ex)
            {
                // Wraps any failure, including the non-success one thrown above, in a WebException
                // that keeps the original as its inner exception.
                throw new WebException("Error occurred while getting product cooking places.\nUri: '" 
                                       + uri?.ToString() + "'. ResponseContent: '" + responseString + "'", ex);
            }
            finally
            {
                // Runs on success and failure alike; if Logout throws, that exception replaces the
                // return value or the wrapped error.
                Logout();
            }
        }

        private HttpClient CreateHttpClient()
        {
            var serverRootUri = new Uri(PluginConfigSettings.Current.IikoOfficeServerAddress + ":" + PluginConfigSettings.Current.IikoOfficeServerPort);
            var apiRoot = "resto/api/";
            var apiUri = new Uri(serverRootUri, apiRoot);
            _httpClientHandler = new HttpClientHandler();
            return new HttpClient(_httpClientHandler) { BaseAddress = apiUri };
        }

        private void Authorize()
        {
            _logger.LogInfo("Authorizing on Iiko Server...", _source);
            // The server takes the login and the lowercase hex SHA-1 of the password as query
            // parameters.
            string encryptedPassword = GetEncryptedPassword(PluginConfigSettings.Current.IikoOfficePassword);
            Uri uri = new Uri($"auth?login={PluginConfigSettings.Current.IikoOfficeLogin}&pass={encryptedPassword}", UriKind.Relative);
            HttpResponseMessage response = _httpClient.GetAsync(uri).Result;
            var stringResult = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Unable to authorize\nResposeCode: '{response.StatusCode}'; " +
                                    $"Reason: {response.ReasonPhrase}; Content: {stringResult}.");
            }
            // The whole response body is used as the session key.
            _authorizationKey = stringResult;
            SetCookies(_authorizationKey);
        }

        private void Logout()
        {
            _logger.LogInfo("Logging out on Iiko Server...", _source);
            Uri uri = new Uri("logout?key=" + _authorizationKey, UriKind.Relative);
            HttpResponseMessage response = _httpClient.GetAsync(uri).Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Unable to logout\nResposeCode: '{response.StatusCode}'; Reason: {response.ReasonPhrase}.");
            }
        }

        /// <summary>
        /// Example: "abc" hashes to 20 bytes, which BitConverter writes as "A9-99-3E-..."; once the
        /// dashes are removed and the text is lowercased, this returns the 40 characters
        /// "a9993e36...".
        /// </summary>
        private string GetEncryptedPassword(string password)
        {
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            byte[] hashPasswordBytes;
            using (SHA1 sha1 = SHA1.Create())
            {
                hashPasswordBytes = sha1.ComputeHash(passwordBytes);
            }
            return BitConverter.ToString(hashPasswordBytes).Replace("-", "").ToLower();
        }

        private void SetCookies(string authorizationKey)
        {
            // The domain is the API host, so the cookie goes with later requests to it; Secure is
            // false, so it is also sent over plain http.
            var cookie = new Cookie("key", authorizationKey) {Domain = _httpClient.BaseAddress.Host, Secure = false};
            _httpClientHandler.CookieContainer.Add(cookie);
        }

        private Uri GetProductListUri(IList<Guid> productIds)
        {
            // Example: two ids give "v2/entities/products/list?ids=<g1>&ids=<g2>", with each Guid
            // in its default dashed form.
            var queryString = new StringBuilder().Append("v2/entities/products/list?");
            // One "ids" parameter per id, separated by "&"; an empty list gives no parameters.
            queryString.Append(string.Join("&", productIds.Select(productId => $"ids={productId}")));
            return new Uri(queryString.ToString(), UriKind.Relative);
        }
    }
}

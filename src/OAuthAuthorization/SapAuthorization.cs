/*
 * Obtains OAuth tokens from the endpoint built from SapTokenServiceUrl in three ways: by
 * authorization code, by refresh token, or by trading a SAML 2.0 assertion under the saml2-bearer
 * grant. The assertion comes either from following the federation server's sign-in redirects with
 * the process's Windows credentials, or from a WS-Trust username/password request for a generic
 * user; both paths feed GetSapOauthJwTokenFromSamlResponse. InitializeVariables must run first,
 * because most entry points check SapConfiguration.IsInitialized and all of them read its static
 * values. Tokens from the refresh and assertion paths get an "expires_on" field from
 * AddExpiryTimeToJwt, which ValidateSapOAuthToken later reads.
 */
using System;
using System.Net;
using System.Web;
using System.Collections.Specialized;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using System.Security.Cryptography;
using OAuth.Authorization.Model;

namespace OAuth.Authorization
{
    /// <summary>
    /// SAP OAuth Token Reuest Cycle
    /// 1.User sign in to get SAML2 response XML messatge via user's browser
    /// 2.Exchange SAML XML message to OAuth token from SAP OAuth service 
    /// </summary>
    public static class SapAuthorization
    {
        /// <summary>
        /// Both fields are created together on the first use of Client and reused for every later
        /// request, so the cookie container carries sign-in session cookies from one redirect, and
        /// from one token request, to the next.
        /// </summary>
        private static HttpClient _client;
        private static HttpClientHandler _handler;
        /// <summary>
        /// Sap Authorization should use the same oauth token across all the applications.
        /// </summary>
        public static string SapOauthTokenForProcessIdentity { get; set; }

        private static string GetSapTokenServiceUrl => string.Format(SapConfiguration.SapTokenServiceUrl, SapConfiguration.SapInstanceWithPort);

        private static HttpClient Client
        {
            get
            {
                // Lazy creation happens only here; once set, the handler and client are never
                // replaced, so changes to these settings take effect only in a new process.
                if (_client == null)
                {
                    // UseDefaultCredentials and DefaultNetworkCredentials let the sign-in server
                    // authenticate the running Windows identity. AllowAutoRedirect is off so that
                    // GetSamlResponseForProcessIdentityAsync sees every Location header and
                    // follows it itself, while the shared cookie container keeps the session.
                    _handler = new HttpClientHandler
                    {
                        UseDefaultCredentials = true,
                        AllowAutoRedirect = false,
                        CookieContainer = new CookieContainer(),
                        UseCookies = true,
                        PreAuthenticate = true,
                        Credentials = CredentialCache.DefaultNetworkCredentials
                    };

                    // A response body larger than 256000 bytes makes the buffered GetAsync fail,
                    // and the redirect loop then wraps that failure in Model.SecurityException.
                    _client = new HttpClient(_handler)
                    {
                        MaxResponseContentBufferSize = 256000
                    };
                    // These default headers go out with every request from the shared client,
                    // including each redirect hop of the sign-in walk.
                    _client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)");
                    _client.DefaultRequestHeaders.Add("Connection", "Keep-Alive");
                    _client.DefaultRequestHeaders.ExpectContinue = false;
                }
                return _client;
            }
        }

        /// <summary>
        /// Runs once per process. After a successful run, IsInitialized short-circuits every later
        /// call, so changed appSettings are not reloaded. If validation throws, IsInitialized stays
        /// false and the next call reads all settings again.
        /// </summary>
        public static void InitializeVariables()
        {
            if (SapConfiguration.IsInitialized)
                return;

            SapConfiguration.SapClientId = System.Configuration.ConfigurationManager.AppSettings["SapClientId"];
            SapConfiguration.SapAuthUrl = System.Configuration.ConfigurationManager.AppSettings["SapAuthUrl"];
            SapConfiguration.SapInstanceWithPort = System.Configuration.ConfigurationManager.AppSettings["SapInstanceWithPort"];
            SapConfiguration.SapScope = System.Configuration.ConfigurationManager.AppSettings["SapScope"];
            SapConfiguration.RedirectUri = System.Configuration.ConfigurationManager.AppSettings["RedirectUri"];
            SapConfiguration.SapTokenServiceUrl = System.Configuration.ConfigurationManager.AppSettings["SapTokenServiceUrl"];
            SapConfiguration.SapSecretKey = System.Configuration.ConfigurationManager.AppSettings["SapSecretKey"];

            SapConfiguration.AdfsSignInUrl = System.Configuration.ConfigurationManager.AppSettings["AdfsSignInUrl"];
            SapConfiguration.AdfsInstance = System.Configuration.ConfigurationManager.AppSettings["AdfsInstance"];

            SapConfiguration.EncryptionKey = System.Configuration.ConfigurationManager.AppSettings["EncryptionKey"];
            
            // UploadValues form-encodes its fields itself, so this encoded copy is only needed
            // where the URI is spliced into a URL by string.Format, as in
            // RedirectToSapOAuthAuthorizeEndPoint.
            SapConfiguration.UrlEncodedRedirectUri = HttpUtility.UrlEncode(SapConfiguration.RedirectUri);

            // Starts the shared process-identity token empty; only
            // RefreshSapOAuthTokenForProcessIdentity fills it.
            SapOauthTokenForProcessIdentity = null;

            // Validation must come before IsInitialized is set, so a missing key leaves the class
            // uninitialized rather than half-configured.
            ValidateSapConfigValues();

            SapConfiguration.IsInitialized = true;
        }
        
        /// <summary>
        /// Checks the required keys in a fixed order and throws ArgumentNullException naming the
        /// first one that is null or empty. A key absent from appSettings reads as null and fails
        /// the same way. EncryptionKey is not checked.
        /// </summary>
        private static void ValidateSapConfigValues()
        {
            if (string.IsNullOrEmpty(SapConfiguration.SapClientId))
                throw new ArgumentNullException("SapClientId");
            if (string.IsNullOrEmpty(SapConfiguration.SapAuthUrl))
                throw new ArgumentNullException("SapAuthUrl");
            if (string.IsNullOrEmpty(SapConfiguration.SapInstanceWithPort))
                throw new ArgumentNullException("SapInstanceWithPort");
            if (string.IsNullOrEmpty(SapConfiguration.SapScope))
                throw new ArgumentNullException("SapScope");
            if (string.IsNullOrEmpty(SapConfiguration.RedirectUri))
                throw new ArgumentNullException("RedirectUri");
            if (string.IsNullOrEmpty(SapConfiguration.SapTokenServiceUrl))
                throw new ArgumentNullException("SapTokenServiceUrl");
            if (string.IsNullOrEmpty(SapConfiguration.SapSecretKey))
                throw new ArgumentNullException("SapSecretKey");
            if (string.IsNullOrEmpty(SapConfiguration.AdfsSignInUrl))
                throw new ArgumentNullException("AdfsSignInUrl");
            if (string.IsNullOrEmpty(SapConfiguration.AdfsInstance))
                throw new ArgumentNullException("AdfsInstance");
        }

        /// <summary>
        /// SapAuthUrl is filled as {0} instance with port, {1} client id, {2} scope, {3}
        /// URL-encoded redirect URI and {4} the code argument. The method needs a current
        /// HttpContext. Response.Redirect(string) ends the response, so statements after a call to
        /// this method in the same request do not run.
        /// </summary>
        public static void RedirectToSapOAuthAuthorizeEndPoint(string code)
        {
            if (!SapConfiguration.IsInitialized)
                throw new Model.SecurityException(Constants.SapConfigurationInitilizationExceptionMessage);

            HttpContext.Current.Response.Redirect(string.Format(SapConfiguration.SapAuthUrl,
                SapConfiguration.SapInstanceWithPort,
                SapConfiguration.SapClientId,
                SapConfiguration.SapScope,
                SapConfiguration.UrlEncodedRedirectUri,
                code));
        }

        /// <summary>
        /// Trades an authorization code for a token with the authorization_code grant, offering the
        /// client id and secret as network credentials. It returns the service's JSON body
        /// unchanged, without the "expires_on" field that AddExpiryTimeToJwt adds on the other
        /// paths.
        /// </summary>
        public static string GetSapOAuthTokenByAuthCode(string code)
        {
            if (!SapConfiguration.IsInitialized)
                throw new Model.SecurityException(Constants.SapConfigurationInitilizationExceptionMessage);

            // The client is created before the try so that the finally can dispose it whether the
            // request succeeds or fails.
            var client = new WebClient();

            try
            {
                var uri = new Uri(GetSapTokenServiceUrl);
                // redirect_uri must match the value sent in the authorize redirect. The raw
                // RedirectUri is used because UploadValues encodes it, and a malformed value fails
                // here inside the try and is wrapped.
                var redirectUri = new Uri(SapConfiguration.RedirectUri);
                var parameters = new NameValueCollection
                {
                    { "grant_type", "authorization_code" },
                    { "code", code },
                    { "redirect_uri", redirectUri.ToString()}
                };

                client.Headers.Add("Content-type", "application/x-www-form-urlencoded");
                client.Credentials = new NetworkCredential(SapConfiguration.SapClientId, SapConfiguration.SapSecretKey);
                
                // UploadValues posts the collection as a form body and throws WebException on a
                // non-success status, which the catch below wraps.
                var bytes = client.UploadValues(uri, "POST", parameters);
                var jsonResponse = Encoding.UTF8.GetString(bytes);

                return jsonResponse;
            }
            catch (Exception ex)
            {
                // The wrapped message names the endpoint, redirect URI and client id; the secret
                // is not included.
                var additionalInfo = $" additionalInfo : [GetSapTokenServiceUrl : {GetSapTokenServiceUrl}, RedirectUri :{SapConfiguration.RedirectUri}, SapClientId : {SapConfiguration.SapClientId}]";
                throw new Model.SecurityException($"AdfsAuthorization.ValidateToken is failed, {additionalInfo}", ex);
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// storedToken is the JSON text of an earlier token response, and only its "refresh_token"
        /// field is sent. Malformed JSON or a missing field throws inside the try and is wrapped.
        /// The new response gets a fresh "expires_on" from AddExpiryTimeToJwt.
        /// </summary>
        public static string RefreshSapOauthTokenForLoggedOnUser(string storedToken)
        {
            if (!SapConfiguration.IsInitialized)
                throw new Model.SecurityException(Constants.SapConfigurationInitilizationExceptionMessage);

            if (string.IsNullOrEmpty(storedToken))
            {
                throw new Model.SecurityException("SapAuthorization.RefreshSapOauthTokenForLoggedOnUser is failed, storedToken is null or empty");
            }

            var client = new WebClient();

            try
            {
                var uri = new Uri(GetSapTokenServiceUrl);
                var parameters = new NameValueCollection
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", (string)Utility.DeserializeJsonToDictionary(storedToken)["refresh_token"] }
                };

                client.Headers.Add("Content-type", "application/x-www-form-urlencoded");
                client.Credentials = new NetworkCredential(SapConfiguration.SapClientId, SapConfiguration.SapSecretKey);

                var bytes = client.UploadValues(uri, "POST", parameters);
                var jsonResponse = Encoding.UTF8.GetString(bytes);

                return AddExpiryTimeToJwt(jsonResponse);
            }
            catch (Exception ex)
            {
                var additionalInfo = $" additionalInfo : [GetSapTokenServiceUrl : {GetSapTokenServiceUrl}, SapClientId : {SapConfiguration.SapClientId}]";
                throw new Model.SecurityException($"SapAuthorization.RefreshSapOauthTokenForLoggedOnUser is failed, {additionalInfo}", ex);
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// A saml2-bearer token has no refresh token: a new one is fetched and kept for the process identity.
        /// </summary>
        public static string RefreshSapOAuthTokenForProcessIdentity(string currentToken)
        {
            // currentToken is not used. A new token is always fetched through the browser-style
            // sign-in and stored in the static property shared by all callers. Running the async
            // work with Task.Run keeps its awaits off the caller's synchronization context while
            // Result blocks. Any failure surfaces as an AggregateException wrapping the original
            // exception.
            SapOauthTokenForProcessIdentity = Task.Run(async () => await GetSapOAuthTokenForProcessIdentityAsync()).Result;
            return SapOauthTokenForProcessIdentity;
        }

        /// <summary>
        /// Gets SAP oAuth Token for ProcessIdentity - requrest cycle
        /// 1. User get sign in UI by SAP OAuth service;
        /// 2. SSO service navigate the request to ADFS server;
        /// 3. Sign in via Windows or Forms authentication;
        /// 4. ADFS Server sent back samlResonse to Relying Part server;
        /// 5. Exchange SAML XML message to OAuth token from SAP server;
        /// 6. SAP server post back jsonWebToken.
        /// Get access for process identity user
        /// </summary>
        /// <returns></returns>
        public static async Task<string> GetSapOAuthTokenForProcessIdentityAsync()
        {
            // Yields the still base64-encoded value of the last SAMLResponse form field, or null
            // when the final page has none; the check below turns null or empty into an exception.
            var encodedSamlResponse = await GetSamlResponseForProcessIdentityAsync();

            if (string.IsNullOrEmpty(encodedSamlResponse))
            {
                throw new Model.SecurityException("SapAuthorization.GetSapOAuthTokenForProcessIdentityAsync is failed, encodedSamlResponse is null or empty");
            }

            // Decoding with formatXml true re-indents the XML. LinearizeXml later removes that
            // indentation from the extracted assertion before it is re-encoded.
            var samlResponse = Utility.DecodeFromBase64(encodedSamlResponse, true);
            var jsonWebToken = GetSapOauthJwTokenFromSamlResponse(samlResponse);

            return jsonWebToken;
        }

        /// <summary>
        /// jwt is the JSON token response carrying the "expires_on" field written by
        /// AddExpiryTimeToJwt. A token without that field, such as the raw result of
        /// GetSapOAuthTokenByAuthCode, throws KeyNotFoundException. The method returns true until
        /// 60 seconds before expiry: with expires_on at 10:00:00 UTC it is true through 09:59:00
        /// and false afterwards.
        /// </summary>
        public static bool ValidateSapOAuthToken(string jwt)
        {
            if (string.IsNullOrEmpty(jwt))
            {
                throw new Model.SecurityException("SapAuthorization.ValidateSapOAuthToken is failed, jwt token is null or empty");
            }

            var javaScriptSerializer = new JavaScriptSerializer();
            var decodedDictionary = javaScriptSerializer.DeserializeObject(jwt) as Dictionary<string, object>;
            // The invariant culture parses the month/day/year text that AddExpiryTimeToJwt wrote.
            // That value came from UtcNow, so comparing it with UtcNow is consistent even though
            // the parsed kind is unspecified.
            var expiryTime = Convert.ToDateTime(decodedDictionary?["expires_on"], CultureInfo.InvariantCulture);
            
            return (DateTime.UtcNow <= expiryTime.Add(TimeSpan.FromSeconds(-60)));
        }

        /// <summary>
        /// Walks the sign-in flow like a browser, using the shared Client so that Windows
        /// credentials and cookies travel with every hop. It returns the SAMLResponse value found
        /// in the final page.
        /// </summary>
        private static async Task<string> GetSamlResponseForProcessIdentityAsync()
        {
            if (!SapConfiguration.IsInitialized)
                throw new Model.SecurityException(Constants.SapConfigurationInitilizationExceptionMessage);

            // AdfsSignInUrl is filled as {0} AdfsInstance and {1} the URL-encoded token endpoint.
            var rpLoginUrl = string.Format(SapConfiguration.AdfsSignInUrl, SapConfiguration.AdfsInstance, HttpUtility.UrlEncode(GetSapTokenServiceUrl));
            string htmlContent;

            try
            {
                // Recursively browse till we find a SAML response; this strategy is flexible and doesn't attempt
                // to guess how many round trips will be necessary.
                do
                {
                    // Each pass requests the current URL, keeps its body and moves on to the
                    // Location header if there is one. A response without Location sets the URL to
                    // empty and ends the loop, so htmlContent holds the last page.
                    var response = await Client.GetAsync(rpLoginUrl);
                    htmlContent = await response.Content.ReadAsStringAsync();

                    if (response.Headers.TryGetValues("location", out var values))
                    {
                        // If the header carries several values, the last one wins.
                        foreach (string s in values)
                        {
                            if (s.StartsWith("/"))
                            { // relative URL?
                                rpLoginUrl = rpLoginUrl.Substring(0, rpLoginUrl.IndexOf("/adfs/ls", StringComparison.Ordinal)) + s;
                            }
                            else
                            {
                                rpLoginUrl = s;
                            }
                        }
                    }
                    else
                    {
                        rpLoginUrl = "";
                    }
                } while (!string.IsNullOrEmpty(rpLoginUrl));
            }
            catch (Exception exp)
            {
                var additionalInfo = $" additionalInfo : [rpLoginUrl: {rpLoginUrl}]";
                // The URL in the message is the one being requested when the failure happened.
                throw new Model.SecurityException($"SapAuthorization.GetSamlResponseForProcessIdentityAsync is failed, {additionalInfo}", exp);
            }

            // Pull the SAML response from the last response body
            var reg = new Regex("SAMLResponse\\W+value\\=\\\"([^\\\"]+)\\\"");
            // The pattern matches "SAMLResponse", then one or more non-word characters such as a
            // quote and a space, then value="..." and captures the quoted text. For <input
            // name="SAMLResponse" value="abc"/> the capture is abc.
            var matches = reg.Matches(htmlContent);
            string lastMatch = null;

            // Only the last match in the page is kept; with no match the result stays null.
            foreach (Match m in matches)
            {
                lastMatch = m.Groups[1].Value;
            }

            return lastMatch;
        }
        
        /// <summary>
        /// Shared by both assertion paths. The input is SAML XML, either decoded from the browser
        /// flow or the whole WS-Trust reply for the generic user. The Assertion element is cut out,
        /// whitespace between elements is removed, and the result is base64-encoded. It is then
        /// exchanged under the saml2-bearer grant, and the response is stamped with "expires_on".
        /// </summary>
        private static string GetSapOauthJwTokenFromSamlResponse(string samlResponse)
        {
            if (string.IsNullOrEmpty(samlResponse))
            {
                throw new Model.SecurityException("SapAuthorization.GetSapOauthJwTokenFromSamlResponse is failed, samlResponse is null or empty");
            }

            var assertion = ExtractAssertionFromSamlResponse(samlResponse);
            var linearizeAssertion = Utility.LinearizeXml(assertion);
            var encodedAssertion = Utility.EncodeToBase64(linearizeAssertion);
            var jsonWebToken = GetSapOAuthTokenUsingSamlAssertion(encodedAssertion);

            if (string.IsNullOrEmpty(jsonWebToken))
            {
                throw new Model.SecurityException("SapAuthorization.GetSapOauthJwTokenFromSamlResponse is failed, jasonWebToken is null or empty");
            }

            jsonWebToken = AddExpiryTimeToJwt(jsonWebToken);

            return jsonWebToken;
        }

        /// <summary>
        /// ReadToFollowing matches the element's qualified name, so only an Assertion element
        /// written without a prefix is found, and the first one in document order is taken. If
        /// there is none, the reader ends at EOF, ReadOuterXml returns an empty string, and
        /// LinearizeXml then throws.
        /// </summary>
        private static string ExtractAssertionFromSamlResponse(string samlResponse)
        {
            if (string.IsNullOrEmpty(samlResponse))
            {
                throw new Model.SecurityException("SapAuthorization.ExtractAssertionFromSamlResponse is failed, samlResponse is null or empty");
            }

            string assertion;

            try
            {
                using (var reader = XmlReader.Create(new StringReader(samlResponse)))
                {
                    reader.ReadToFollowing("Assertion");
                    assertion = reader.ReadOuterXml();
                }
            }
            catch (Exception ex)
            {
                // Only the length of the response goes into the message, which keeps the assertion
                // content out of it.
                var additionalInfo = $" additionalInfo : [samlResponse length: {samlResponse.Length}]";
                throw new Model.SecurityException($"SapAuthorization.ExtractAssertionFromSamlResponse is failed, {additionalInfo}", ex);
            }

            return assertion;
        }

        /// <summary>
        /// Posts the base64 assertion with the saml2-bearer grant, the configured scope and the
        /// client id, and also offers the client id and secret as network credentials. It returns
        /// the response body unchanged. Transport and status failures are wrapped with the
        /// endpoint, client id and scope.
        /// </summary>
        private static string GetSapOAuthTokenUsingSamlAssertion(string encodedAssertion)
        {
            if (!SapConfiguration.IsInitialized)
                throw new Model.SecurityException(Constants.SapConfigurationInitilizationExceptionMessage);

            string jsonResponse;

            using (var client = new WebClient())
            {
                var uri = new Uri(GetSapTokenServiceUrl);
                client.Credentials = new NetworkCredential(SapConfiguration.SapClientId, SapConfiguration.SapSecretKey);
                client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                var parameters = new NameValueCollection
                {
                    { "client_id", SapConfiguration.SapClientId },
                    { "grant_type", "urn:ietf:params:oauth:grant-type:saml2-bearer" },
                    { "scope", SapConfiguration.SapScope },
                    { "assertion", encodedAssertion }
                };

                try
                {
                    var bytes = client.UploadValues(uri, "POST", parameters);
                    jsonResponse = Encoding.UTF8.GetString(bytes);
                }
                catch (Exception ex)
                {
                    var additionalInfo = $" additionalInfo : [SapTokenServiceUrl: {GetSapTokenServiceUrl}, SapClientId :{SapConfiguration.SapClientId}, SapScope :{SapConfiguration.SapScope}]";
                    throw new Model.SecurityException($"AdfsAuthorization.ValidateToken is failed, {additionalInfo}", ex);
                }
            }

            return jsonResponse;
        }

        /// <summary>
        /// Parses the token JSON, reads "expires_in" as seconds, and adds "expires_on" as UtcNow
        /// plus that many seconds in invariant-culture text (month/day/year hour:minute:second);
        /// for example, expires_in 3600 gives a time one hour from now. A missing "expires_in"
        /// throws KeyNotFoundException. Calling this twice on the same text throws
        /// ArgumentException, because Dictionary.Add rejects the existing key.
        /// </summary>
        public static string AddExpiryTimeToJwt(string jwt)
        {
            if (string.IsNullOrEmpty(jwt))
            {
                throw new Model.SecurityException("SapAuthorization.AddExpiryTimeToJwt is failed, sap jwt token is null or empty");
            }

            var javaScriptSerializer = new JavaScriptSerializer();
            var decodedDictionary = javaScriptSerializer.DeserializeObject(jwt) as Dictionary<string, object>;

            if (decodedDictionary == null)
            {
                throw new Model.SecurityException("SapAuthorization.AddExpiryTimeToJwt is failed, decodedDictionary is null or empty");
            }

            var expiresIn = Convert.ToDouble(decodedDictionary["expires_in"]);
            var expiration = DateTime.UtcNow.Add(TimeSpan.FromSeconds(expiresIn));
            decodedDictionary.Add("expires_on", expiration.ToString(CultureInfo.InvariantCulture));
            jwt = javaScriptSerializer.Serialize(decodedDictionary);
            return jwt;
        }

        #region fetch SAML2.0 message

        /// <summary>
        /// The host is AdfsInstance and the path is the WS-Trust 1.3 username/password endpoint.
        /// FormatSamlRequestXml names the same host in its To header.
        /// </summary>
        private static string GetAdfsSamlRequestUrl => $"https://{SapConfiguration.AdfsInstance}/adfs/services/trust/13/usernamemixed";

        /// <summary>
        /// Gets the SAP o authentication token process using SAP generic user credentials.
        /// </summary>
        /// <param name="sapGenericUserId">The sap generic user identifier.</param>
        /// <param name="sapGenericUserPassword">The sap generic user password.</param>
        /// <returns></returns>
        public static string GetSAPOAuthJwTokenForGenericSapUser(string sapGenericUserId, string sapGenericUserPassword)
        {
            // Stays empty when no SAML reply comes back. Otherwise the raw WS-Trust reply goes
            // straight to GetSapOauthJwTokenFromSamlResponse, which cuts the Assertion element out
            // of the full SOAP envelope.
            var jsonWebToken = "";
            var genericUserSamlResponse = GetSamlResponseForGenericSapUser(sapGenericUserId, sapGenericUserPassword);

            if (genericUserSamlResponse != null)
            {
                jsonWebToken = GetSapOauthJwTokenFromSamlResponse(genericUserSamlResponse);
            }
            
            return jsonWebToken;
        }

        /// <summary>
        /// In case of background tasks , it is not possible for user to log in whenever the SAP OAuth JWT token expires. Hence using a generic SAP user to fetch SAML2.0 response from RP token issue service.
        /// </summary>
        /// <param name="sapGenericUserId">The sap generic user identifier.</param>
        /// <param name="sapGenericUserPassword">The sap generic user password.</param>
        /// <returns></returns>
        private static string GetSamlResponseForGenericSapUser(string sapGenericUserId, string sapGenericUserPassword)
        {
            // Sends the generic user's name and password in a WS-Trust Issue request and returns
            // the XML reply as text. Errors from UploadString are rethrown unwrapped, so callers
            // see WebException rather than Model.SecurityException.
            if (!SapConfiguration.IsInitialized)
                throw new Model.SecurityException(Constants.SapConfigurationInitilizationExceptionMessage);

            string samlRequestResponseXml;

            using (var client = new WebClient())
            {
                var uri = new Uri(GetAdfsSamlRequestUrl);
                var parameters = FormatSamlRequestXml(sapGenericUserId,
                                                        sapGenericUserPassword,
                                                        SapConfiguration.AdfsInstance,
                                                        SapConfiguration.SapInstanceWithPort);

                // application/soap+xml is the SOAP 1.2 media type, matching the envelope namespace
                // used in FormatSamlRequestXml.
                client.Headers.Add("Content-Type", "application/soap+xml");

                try
                {
                    samlRequestResponseXml = client.UploadString(uri, "POST", parameters);
                }
                catch (Exception ex)
                {                    
                    throw ex;
                }
            }

            return samlRequestResponseXml;
        }

        /// <summary>
        /// Formats the SAML request XML.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <param name="password">The password.</param>
        /// <param name="adfsInstance">The adfs instance.</param>
        /// <param name="sapInstanceWithPort">The sap instance with port.</param>
        /// <returns></returns>
        private static string FormatSamlRequestXml(string userId, string password, string adfsInstance, string sapInstanceWithPort)
        {
            // Inside this interpolated string "{{n}}" yields a literal "{n}", which leaves
            // placeholders for the string.Format call below: {0} user, {1} password, {2}
            // federation host in the To header, and {3} host with port in the AppliesTo address. A
            // literal brace added to the XML therefore needs "{{{{" here.
            var requestXml = $@"
                <s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"" xmlns:a=""http://www.w3.org/2005/08/addressing"" xmlns:u=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <s:Header>
                        <a:Action s:mustUnderstand=""1"">http://docs.oasis-open.org/ws-sx/ws-trust/200512/RST/Issue</a:Action>
                        <a:To s:mustUnderstand=""1"">https://{{2}}/adfs/services/trust/13/UsernameMixed</a:To>
                        <o:Security s:mustUnderstand=""1"" xmlns:o=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" >
                            <o:UsernameToken>
                                <o:Username>{{0}}</o:Username>
                                <o:Password Type=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText"">{{1}}</o:Password>
                            </o:UsernameToken>
                        </o:Security>
                    </s:Header>
                    <s:Body>
                        <trust:RequestSecurityToken xmlns:trust=""http://docs.oasis-open.org/ws-sx/ws-trust/200512"">
                            <wsp:AppliesTo xmlns:wsp=""http://schemas.xmlsoap.org/ws/2004/09/policy"">
                                <a:EndpointReference>
                                    <a:Address>https://{{3}}/sap/bc/sec/oauth2/token</a:Address>
                                </a:EndpointReference>
                            </wsp:AppliesTo>
                            <trust:KeyType>http://docs.oasis-open.org/ws-sx/ws-trust/200512/Bearer</trust:KeyType>
                            <trust:RequestType>http://docs.oasis-open.org/ws-sx/ws-trust/200512/Issue</trust:RequestType>
                            <trust:TokenType>urn:oasis:names:tc:SAML:2.0:assertion</trust:TokenType>
                        </trust:RequestSecurityToken>
                    </s:Body>
                </s:Envelope>";

            // Only the user id and password go through SecurityElement.Escape, which turns <, >,
            // &, quotes and apostrophes into entities. The two host values are inserted exactly as
            // given.
            requestXml = string.Format(requestXml, System.Security.SecurityElement.Escape(userId), System.Security.SecurityElement.Escape(password), adfsInstance, sapInstanceWithPort);
            return requestXml;
        }

        #endregion
    }
}

/*
 * Runs the OAuth authorization-code flow against an ADFS server and checks the resulting JWTs.
 * InitializeVariables reads the settings into the shared AdfsConfiguration and must succeed before
 * most other calls, which throw when IsInitialized is false. Web apps redirect the browser to the
 * authorize endpoint and later trade the returned code through GetAdfsOAuthTokenByAuthCode.
 * Desktop apps either walk the redirect chain with the shared HttpClient under the Windows
 * identity to pull out a code, or ask ADAL for an access token. ValidateToken checks signature,
 * lifetime, audience and issuer, and ConvertTokenToDict turns a validated token's payload into a
 * claims dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.IdentityModel.Tokens;
using Microsoft.IdentityModel.Tokens;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using OAuth.Authorization.Model;

namespace OAuth.Authorization
{
    public static class AdfsAuthorization
    {
        /// <summary>
        /// Created once by the Client getter and shared by every desktop auth-code request, so
        /// cookies set by one redirect hop are sent on the next.
        /// </summary>
        private static HttpClient _client;
        private static HttpClientHandler _handler;

        /// <summary>
        /// Lazily builds the client on first access; later calls reuse the same client and handler.
        /// </summary>
        private static HttpClient Client
        {
            get
            {
                if (_client == null)
                {
                    // Redirects are not followed automatically so the auth-code loops can read
                    // each Location header themselves; default credentials send the current
                    // Windows identity to ADFS.
                    _handler =
                        new HttpClientHandler
                        {
                            UseDefaultCredentials = true,
                            AllowAutoRedirect = false,
                            UseCookies = true,
                            PreAuthenticate = true
                        };
                    _client = new HttpClient(_handler)
                    {
                        MaxResponseContentBufferSize = 256000
                    };
                    _client.DefaultRequestHeaders.Add("User-Agent",
                        "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)");
                    _client.DefaultRequestHeaders.Add("Connection", "Keep-Alive");
                    _client.DefaultRequestHeaders.ExpectContinue = false;
                }
                return _client;
            }
        }

        /// <summary>
        /// Copies app settings into AdfsConfiguration once per process; a second call returns at
        /// once and picks up no changed settings.
        /// </summary>
        public static void InitializeVariables()
        {
            if (AdfsConfiguration.IsInitialized) return;
            AdfsConfiguration.AdfsInstance = ConfigurationManager.AppSettings["AdfsInstance"];
            AdfsConfiguration.ClientId = ConfigurationManager.AppSettings["ClientId"];
            AdfsConfiguration.Resource = ConfigurationManager.AppSettings["Resource"];
            AdfsConfiguration.ValidateAudiencePrefix = ConfigurationManager.AppSettings["ValidateAudiencePrefix"];
            AdfsConfiguration.UseProxy = ConfigurationManager.AppSettings["UseProxy"];
            AdfsConfiguration.RedirectUri = ConfigurationManager.AppSettings["RedirectUri"];
            AdfsConfiguration.TokenIssuer = ConfigurationManager.AppSettings["TokenIssuer"];
            AdfsConfiguration.AdfsAuthUrl = ConfigurationManager.AppSettings["AdfsAuthUrl"];
            AdfsConfiguration.AdfsTokenServiceUrl = ConfigurationManager.AppSettings["AdfsTokenServiceUrl"];
            AdfsConfiguration.SigningCertificateSubjectKeyIdentifier = ConfigurationManager.AppSettings["SigningCertificateSubjectKeyIdentifier"];

            // Only the redirect URI and resource are pre-encoded here; the raw values stay
            // available for the form post and the ADAL call.
            AdfsConfiguration.UrlEncodedRedirectUri = HttpUtility.UrlEncode(AdfsConfiguration.RedirectUri);
            AdfsConfiguration.UrlEncodedResource = HttpUtility.UrlEncode(AdfsConfiguration.Resource);

            // These two settings are not checked by ValidateAdfsConfigValues; the authority URL is
            // only required later, by the ADAL method.
            AdfsConfiguration.AdfsAuthorityUrl = ConfigurationManager.AppSettings["AdfsAuthorityUrl"];
            AdfsConfiguration.AdfsRelyingParty = ConfigurationManager.AppSettings["AdfsRelyingParty"];

            // Throws on the first required setting that is null or empty, before IsInitialized is
            // set, so a failed call leaves the flag false and a later call reads the settings
            // again.
            ValidateAdfsConfigValues();

            AdfsConfiguration.IsInitialized = true;
        }

        /// <summary>
        /// Requires instance, client id, resource, redirect URI, issuer, authorize URL, token URL
        /// and certificate key identifier; UseProxy and ValidateAudiencePrefix may be absent.
        /// </summary>
        private static void ValidateAdfsConfigValues()
        {
            if (string.IsNullOrEmpty(AdfsConfiguration.AdfsInstance))
                throw new ArgumentNullException(nameof(AdfsConfiguration.AdfsInstance),
                    $"{nameof(AdfsConfiguration)}.{nameof(AdfsConfiguration.AdfsInstance)} is null or empty.");

            if (string.IsNullOrEmpty(AdfsConfiguration.ClientId))
                throw new ArgumentNullException(nameof(AdfsConfiguration.ClientId),
                    $"{nameof(AdfsConfiguration)}.{nameof(AdfsConfiguration.ClientId)} is null or empty.");

            if (string.IsNullOrEmpty(AdfsConfiguration.Resource))
                throw new ArgumentNullException(nameof(AdfsConfiguration.Resource),
                    $"{nameof(AdfsConfiguration)}.{nameof(AdfsConfiguration.Resource)} is null or empty.");

            if (string.IsNullOrEmpty(AdfsConfiguration.RedirectUri))
                throw new ArgumentNullException(nameof(AdfsConfiguration.RedirectUri),
                    $"{nameof(AdfsConfiguration)}.{nameof(AdfsConfiguration.RedirectUri)} is null or empty.");

            if (string.IsNullOrEmpty(AdfsConfiguration.TokenIssuer))
                throw new ArgumentNullException(nameof(AdfsConfiguration.TokenIssuer),
                    $"{nameof(AdfsConfiguration)}.{nameof(AdfsConfiguration.TokenIssuer)} is null or empty.");

            if (string.IsNullOrEmpty(AdfsConfiguration.AdfsAuthUrl))
                throw new ArgumentNullException(nameof(AdfsConfiguration.AdfsAuthUrl),
                    $"{nameof(AdfsConfiguration)}.{nameof(AdfsConfiguration.AdfsAuthUrl)} is null or empty.");

            if (string.IsNullOrEmpty(AdfsConfiguration.AdfsTokenServiceUrl))
                throw new ArgumentNullException(nameof(AdfsConfiguration.AdfsTokenServiceUrl),
                    $"{nameof(AdfsConfiguration)}.{nameof(AdfsConfiguration.AdfsTokenServiceUrl)} is null or empty.");

            if (string.IsNullOrEmpty(AdfsConfiguration.SigningCertificateSubjectKeyIdentifier))
                throw new ArgumentNullException(nameof(AdfsConfiguration.SigningCertificateSubjectKeyIdentifier),
                    $"{nameof(AdfsConfiguration)}.{nameof(AdfsConfiguration.SigningCertificateSubjectKeyIdentifier)} is null or empty.");
        }

        public static void RedirectToAdfsOAuthAuthorizeEndPoint()
        {
            if (!AdfsConfiguration.IsInitialized)
                throw new SecurityException(Constants.AdfsConfigurationInitilizationExceptionMessage);

            // AdfsAuthUrl is a format string: {0} instance, {1} client id, {2} the raw resource
            // and {3} the URL-encoded redirect URI.
            HttpContext.Current.Response.Redirect(string.Format(AdfsConfiguration.AdfsAuthUrl,
                AdfsConfiguration.AdfsInstance,
                AdfsConfiguration.ClientId,
                AdfsConfiguration.Resource,
                AdfsConfiguration.UrlEncodedRedirectUri));
        }

        /// <summary>
        /// Trades an authorization code for tokens by posting a form to the token endpoint and
        /// returns the whole response body as text; any failure is wrapped in a SecurityException
        /// naming the address and redirect URI.
        /// </summary>
        public static string GetAdfsOAuthTokenByAuthCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new SecurityException("AdfsAuthorization.GetAdfsOAuthTokenByAuthCode is failed, auth code is null or empty");
            }

            if (!AdfsConfiguration.IsInitialized)
                throw new SecurityException(Constants.AdfsConfigurationInitilizationExceptionMessage);

            var webClient = new WebClient();
            try
            {
                // The proxy is used only when the setting is exactly "Y"; any other value,
                // including null, sends the request directly.
                if (AdfsConfiguration.UseProxy == "Y")
                {
                    var proxy = new WebProxy("Proxy", 80)
                    {
                        // Use default credential for authentication
                        Credentials = CredentialCache.DefaultNetworkCredentials
                    };

                    webClient.Proxy = proxy;
                }

                // The token service URL takes the instance as {0}; redirect_uri is sent because
                // the token request must repeat the one used when the code was issued.
                var address = new Uri(string.Format(AdfsConfiguration.AdfsTokenServiceUrl, AdfsConfiguration.AdfsInstance));
                var redirectUri = new Uri(AdfsConfiguration.RedirectUri);
                var values = new NameValueCollection
                {
                    {"client_id", AdfsConfiguration.ClientId},
                    {"grant_type", "authorization_code"},
                    {"code", code},
                    {"redirect_uri", redirectUri.ToString()}
                };
                // UploadValues sends the collection form-encoded and throws a WebException on an
                // error status, which the catch below wraps.
                var response = webClient.UploadValues(address, "POST", values);
                var jwt = Encoding.UTF8.GetString(response);
                return jwt;
            }
            catch (Exception exp)
            {
                var additionalInfo =
                    $" additionalInfo : [address: {string.Format(AdfsConfiguration.AdfsTokenServiceUrl, AdfsConfiguration.AdfsInstance)}, redirect Uri :{AdfsConfiguration.RedirectUri}]";
                throw new SecurityException($"AdfsAuthorization.GetAdfsOAuthTokenByAuthCode is failed, {additionalInfo}", exp);

            }
            finally
            {
                webClient?.Dispose();
            }
        }

        public static string RefreshApplicationToken(string currentToken)
        {
            throw new SecurityTokenExpiredException();
        }

        /// <summary>
        /// Returns the validated token, or null when its only fault is that it has expired, so
        /// callers must treat null as needing a new token rather than as success.
        /// </summary>
        public static SecurityToken ValidateToken(string userToken, string signingCertificateSubjectKeyIdentifier, string resource, string tokenIssuer)
        {
            if (string.IsNullOrEmpty(userToken))
            {
                throw new SecurityException("AdfsAuthorization.ValidateToken is failed, tokenString is null or empty");
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            // The signing certificate is looked up in the local machine's trusted root store, so
            // it must be installed there on every host running this code.
            var certStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            certStore.Open(OpenFlags.ReadOnly);

            // validOnly is false, so a match counts even if the certificate itself fails chain or
            // date checks; when several match, the first one's key is used.
            var certCollection = certStore.Certificates.Find(
                                       X509FindType.FindBySubjectKeyIdentifier,
                                       signingCertificateSubjectKeyIdentifier,
                                       false);
            certStore.Close();

            var validAudiences = new Collection<string>
            {
                resource
            };

            if (certCollection.Count <= 0)
                throw new SecurityException(Constants.CertificateNotFoundExceptionMessage);

            // The token must be signed by that certificate's key, be inside its lifetime, name the
            // given resource as audience and carry exactly the given issuer.
            var tokenValidationParameters =
               new TokenValidationParameters
               {
                   ValidateIssuerSigningKey = true,
                   IssuerSigningKey = new X509SigningCredentials(certCollection[0]).Key,
                   ValidateLifetime = true,
                   ValidateAudience = true,
                   ValidAudiences = validAudiences,
                   ValidateIssuer = true,
                   ValidIssuer = tokenIssuer
               };

            try
            {
                tokenHandler.ValidateToken(userToken, tokenValidationParameters, out var validatedToken);
                return validatedToken;
            }
            catch (SecurityTokenExpiredException)
            {
                return null;
            }
            catch (Exception exp)
            {
                var additionalInfo = $" additionalInfo : [signingCertificateSubjectKeyIdentifier :{signingCertificateSubjectKeyIdentifier}, resource : {resource},tokenIssuer : {tokenIssuer}]";
                throw new SecurityException($"AdfsAuthorization.ValidateToken is failed, {additionalInfo}", exp);

            }
        }

        /// <summary>
        /// Throws on a null token, so the null returned by ValidateToken for an expired token must
        /// be handled before calling this.
        /// </summary>
        public static Dictionary<string, object> ConvertTokenToDict(SecurityToken token)
        {
            if (token == null)
            {
                throw new SecurityException("SecurityToken is null.");
            }
            // Takes everything after the first dot of the token's text form as the payload JSON;
            // for "h.p" that is "p", and for "a.b.c" it would be "b.c".
            var claims = Utility.DeserializeJsonToDictionary(token.ToString().Split(new [] { '.' }, 2)[1]);
            return CustomIdentity.ParsePlantsClaims(claims);
        }

        /// <summary>
        /// Sends the browser back to the configured redirect URI, so the application starts again
        /// from that page.
        /// </summary>
        public static void ReissueToken()
        {
            HttpContext.Current.Response.Redirect(AdfsConfiguration.RedirectUri);
        }

        /// <summary>
        /// Fetches a code with the async redirect walk and then calls the blocking token exchange;
        /// an empty code means no Location header ever carried one.
        /// </summary>
        public static async Task<string> GetAdfsOAuthJwtForWinAppUserUsingAuthCodeAsync()
        {
            var authCode = await GetAuthCodeForWinAppUserAsync();

            if (string.IsNullOrEmpty(authCode))
            {
                throw new SecurityException("AdfsAuthorization.GetAdfsOAuthJwtForWinAppUserUsingAuthCodeAsync is failed, authCode is null or empty.");
            }

            var jsonWebToken = GetAdfsOAuthTokenByAuthCode(authCode);

            return jsonWebToken;
        }

        /// <summary>
        /// Blocking twin of the async method above, using the blocking redirect walk.
        /// </summary>
        public static string GetAdfsOAuthJwtForWinAppUserUsingAuthCode()
        {
            var authCode = GetAuthCodeForWinAppUser();

            if (string.IsNullOrEmpty(authCode))
            {
                throw new SecurityException("AdfsAuthorization.GetAdfsOAuthJwtForWinAppUserUsingAuthCode is failed, authCode is null or empty.");
            }

            var jsonWebToken = GetAdfsOAuthTokenByAuthCode(authCode);

            return jsonWebToken;
        }

        /// <summary>
        /// Walks the ADFS redirect chain by hand under the current Windows identity until a
        /// Location header carries a code; returns "" if the chain ends without one.
        /// </summary>
        private static async Task<string> GetAuthCodeForWinAppUserAsync()
        {
            if (!AdfsConfiguration.IsInitialized)
                throw new SecurityException(Constants.AdfsConfigurationInitilizationExceptionMessage);

            var authUrl = string.Format(AdfsConfiguration.AdfsAuthUrl,
                AdfsConfiguration.AdfsInstance,
                AdfsConfiguration.ClientId,
                AdfsConfiguration.Resource,
                AdfsConfiguration.UrlEncodedRedirectUri);

            var authCode = "";
            try
            {
                do
                {
                    // Each hop requests the URL left by the previous hop; the shared client
                    // carries cookies and credentials between hops.
                    var result = await Client.GetAsync(authUrl);
                    await result.Content.ReadAsStringAsync();
                    // A response with no Location header ends the loop, which is how a login page
                    // or error page stops the walk.
                    if (result.Headers.TryGetValues("location", out var values))
                    {
                        foreach (var s in values)
                        {
                            if (s.Contains("code="))
                            {
                                authUrl = "";
                                authCode = s.Substring(s.IndexOf("code=", StringComparison.Ordinal) + 5);
                            }
                            else
                                authUrl = s;
                        }
                    }
                    else
                    {
                        authUrl = "";
                    }

                } while (!string.IsNullOrEmpty(authUrl));

                // Any exception, including a failed request, is wrapped with the URL being fetched
                // when it happened.
                return authCode;
            }
            catch (Exception exp)
            {
                var additionalInfo = $"additionalInfo : [authUrl: {authUrl}]";
                throw new SecurityException($"AdfsAuthorization.GetAuthCodeForWinAppUserAsync is failed, {additionalInfo}", exp);
            }
        }

        /// <summary>
        /// Same walk as GetAuthCodeForWinAppUserAsync but blocks on each request with Result and
        /// Wait.
        /// </summary>
        private static string GetAuthCodeForWinAppUser()
        {
            if (!AdfsConfiguration.IsInitialized)
                throw new SecurityException(Constants.AdfsConfigurationInitilizationExceptionMessage);

            var authUrl = string.Format(AdfsConfiguration.AdfsAuthUrl,
                AdfsConfiguration.AdfsInstance,
                AdfsConfiguration.ClientId,
                AdfsConfiguration.Resource,
                AdfsConfiguration.UrlEncodedRedirectUri);

            var authCode = "";
            try
            {
                do
                {
                    // Blocking here wraps request failures in AggregateException, which the catch
                    // wraps again in a SecurityException.
                    var result = Client.GetAsync(authUrl).Result;
                    result.Content.ReadAsStringAsync().Wait();
                    if (result.Headers.TryGetValues("location", out var values))
                    {
                        foreach (var s in values)
                        {
                            if (s.Contains("code="))
                            {
                                authUrl = "";
                                authCode = s.Substring(s.IndexOf("code=", StringComparison.Ordinal) + 5);
                            }
                            else
                                authUrl = s;
                        }
                    }
                    else
                    {
                        authUrl = "";
                    }

                } while (!string.IsNullOrEmpty(authUrl));

                return authCode;
            }
            catch (Exception exp)
            {
                var additionalInfo = $"additionalInfo : [authUrl: {authUrl}]";
                throw new SecurityException($"AdfsAuthorization.GetAuthCodeForWinAppUser is failed, {additionalInfo}", exp);
            }
        }

        /// <summary>
        /// Gets an access token through ADAL, which may show a sign-in prompt, and needs
        /// AdfsAuthorityUrl, which initialization does not require.
        /// </summary>
        public static string GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAdal()
        {
            if (!AdfsConfiguration.IsInitialized)
                throw new SecurityException(Constants.AdfsConfigurationInitilizationExceptionMessage);

            if (string.IsNullOrEmpty(AdfsConfiguration.AdfsAuthorityUrl))
                throw new SecurityException(Constants.AdfsConfigurationAdfsAuthorityUrlInitilizationExceptionMessage);
            try
            {
                // The authority URL takes {0} instance and {1} resource; authority validation is
                // turned off, as ADAL requires for ADFS authorities.
                var authenticationContext = new AuthenticationContext(string.Format(AdfsConfiguration.AdfsAuthorityUrl, AdfsConfiguration.AdfsInstance, AdfsConfiguration.Resource), false);
                var authenticationResult = authenticationContext.AcquireTokenAsync(
                    AdfsConfiguration.Resource,
                    AdfsConfiguration.ClientId,
                    new Uri(AdfsConfiguration.RedirectUri),
                    new PlatformParameters(PromptBehavior.Auto));

                // Reading Result blocks until ADAL finishes; a cancelled prompt or a failed
                // sign-in surfaces here and is wrapped by the catch.
                var token = authenticationResult.Result.AccessToken;
                return token;
            }
            catch (Exception exp)
            {
                var additionalInfo =
                    $" additionalInfo : [authenticationContext : {string.Format(AdfsConfiguration.AdfsAuthorityUrl, AdfsConfiguration.AdfsInstance, AdfsConfiguration.Resource)}]";
                throw new SecurityException($"AdfsAuthorization.GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAdal is failed, {additionalInfo}", exp);
            }

        }
    }
}

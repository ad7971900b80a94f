/*
 * Runs the web sign-in flow against ADFS, optionally chained with a SAP OAuth sign-in, and offers
 * helpers that read, refresh and validate the resulting tokens. The Code and State query values
 * decide which step of the flow a call to AuthorizeUser performs. Once tokens are in hand,
 * AddTokensToNetAppCookie validates the ADFS access token, stores the tokens in cookies through
 * CustomIdentity and redirects. Later requests read the tokens back through
 * HttpContext.Current.User's identity, and the helpers return null when that identity is not a
 * CustomIdentity. SAP tokens for the process identity are cached in a static on SapAuthorization
 * instead.
 */
using OAuth.Authorization.Model;
using System;
using System.Collections.Generic;
namespace OAuth.Authorization
{
    using System.Security.Principal;
    using System.Web;
    using System.IdentityModel.Tokens;
    using System.Threading.Tasks;

    public static class AuthorizationManager
    {
        /// <summary>
        /// With getSapToken false the flow is ADFS only: no Code redirects to ADFS, and a Code is
        /// exchanged for an ADFS token. With getSapToken true there are three states: neither value
        /// goes to ADFS, Code without State goes to the SAP authorize step, and both present
        /// exchanges both codes. Code absent but State present matches no branch, so both tokens
        /// stay null and AddTokensToNetAppCookie throws UnauthorizedAccessException.
        /// </summary>
        public static void AuthorizeUser(bool getSapToken = false)
        {
            string tokenFromAdfs = null;
            string tokenFromSapOauth = null;
            if (getSapToken)
            {
                //if both codes are null, go to adfs authorize endpoint
                if (HttpContext.Current.Request.QueryString["Code"] == null && 
                    HttpContext.Current.Request.QueryString["State"] == null)
                {
                    // If this redirect call returns instead of ending the request, execution falls
                    // through to AddTokensToNetAppCookie with a null ADFS token and throws.
                    AdfsAuthorization.RedirectToAdfsOAuthAuthorizeEndPoint();
                }

                //if adfs code id not null and state is null, go to sap authorize
                if (HttpContext.Current.Request.QueryString["Code"] != null &&
                    HttpContext.Current.Request.QueryString["State"] == null)
                {
                    // The ADFS code from this request is handed to the SAP authorize step.
                    SapAuthorization.RedirectToSapOAuthAuthorizeEndPoint(HttpContext.Current.Request.QueryString["Code"]);
                }

                //if both codes are present, get token
                if (HttpContext.Current.Request.QueryString["Code"] != null &&
                    HttpContext.Current.Request.QueryString["State"] != null)
                {
                    // On this leg Code is exchanged with SAP and State is exchanged as the ADFS
                    // code, the reverse of the ADFS-only path below.
                    tokenFromSapOauth = SapAuthorization.GetSapOAuthTokenByAuthCode(HttpContext.Current.Request.QueryString["Code"]);
                    tokenFromAdfs = AdfsAuthorization.GetAdfsOAuthTokenByAuthCode(HttpContext.Current.Request.QueryString["State"]);
                    // The expiry is added before storing, so the SAP cookie holds the adjusted
                    // JWT.
                    tokenFromSapOauth = SapAuthorization.AddExpiryTimeToJwt(tokenFromSapOauth);
                }
            }
            else
            {
                // if adfs code is empty - go to authorize
                if (HttpContext.Current.Request.QueryString["Code"] == null)
                {
                    // As above, a redirect that returns leads to a null ADFS token and an
                    // exception.
                    AdfsAuthorization.RedirectToAdfsOAuthAuthorizeEndPoint();
                }
                // if adfs code id not null - get token
                else if (HttpContext.Current.Request.QueryString["Code"] != null)
                {
                    tokenFromAdfs = AdfsAuthorization.GetAdfsOAuthTokenByAuthCode(HttpContext.Current.Request.QueryString["Code"]);
                }
            }

            // Reached on every path; it throws unless an ADFS token was obtained.
            AddTokensToNetAppCookie(tokenFromAdfs, tokenFromSapOauth);
        }

        /// <summary>
        /// Claims are recomputed on each call: TokenClaims decrypts the cookie, revalidates the
        /// token and reshapes the plant claims.
        /// </summary>
        public static Dictionary<string, object> GetApplicationClaimsFromCookie()
        {
            var identity = HttpContext.Current.User.Identity as CustomIdentity;
            return identity?.TokenClaims;
        }

        /// <summary>
        /// Returns the decrypted ADFS access token stored at sign-in.
        /// </summary>
        public static string GetApplicationTokenFromCookie()
        {
            var identity = HttpContext.Current.User.Identity as CustomIdentity;
            return identity?.TokenFromCookie;
        }

        public static string RefreshApplicationToken()
        {
            var identity = HttpContext.Current.User.Identity as CustomIdentity;
            // When the user has no CustomIdentity, null is passed on to the refresh as is.
            var storedToken = identity?.TokenFromCookie;

            return AdfsAuthorization.RefreshApplicationToken(storedToken);
        }

        /// <summary>
        /// The audience is ValidateAudiencePrefix concatenated with Resource; true means only that
        /// ValidateToken returned a non-null result.
        /// </summary>
        public static bool ValidateApplicationToken()
        {
            if (!AdfsConfiguration.IsInitialized)
                throw new SecurityException(Constants.AdfsConfigurationInitilizationExceptionMessage);

            var tokenValidation = AdfsAuthorization.ValidateToken(
                GetApplicationTokenFromCookie(),
                AdfsConfiguration.SigningCertificateSubjectKeyIdentifier,
                AdfsConfiguration.ValidateAudiencePrefix + AdfsConfiguration.Resource,
                AdfsConfiguration.TokenIssuer);

            return tokenValidation != null;
        }

        /// <summary>
        /// The SAP cookie holds the whole token response as JSON, not just the access token, which
        /// is why the next method parses it.
        /// </summary>
        public static string GetSapOAuthJwtForLoggedOnUserFromCookie()
        {
            var identity = HttpContext.Current.User.Identity as CustomIdentity;
            return identity?.GetSapTokenForLoggedOnUser;
        }

        public static string GetSapOAuthAccessTokenForLoggedOnUserFromCookie()
        {
            var jwtToken = GetSapOAuthJwtForLoggedOnUserFromCookie();
            if (string.IsNullOrEmpty(jwtToken))
            {
                throw new SecurityException("AuthorizationManager.GetSapOAuthAccessTokenForLoggedOnUserFromCookie is failed, jwtToken is null or empty");
            }
            return (string)Utility.DeserializeJsonToDictionary(jwtToken)["access_token"];
        }

        public static string RefreshSapOauthTokenForLoggedOnUser()
        {
            var identity = HttpContext.Current.User.Identity as CustomIdentity;
            var storedToken = identity?.GetSapTokenForLoggedOnUser;
            return SapAuthorization.RefreshSapOauthTokenForLoggedOnUser(storedToken);
        }

        public static bool ValidateSapOAuthTokenForLoggedOnUser()
        {
            return SapAuthorization.ValidateSapOAuthToken(GetSapOAuthJwtForLoggedOnUserFromCookie());
        }

        public static string GetSapOAuthJwtForProcessIdentity()
        {
            // Task.Run runs the async method on the thread pool without the request's
            // synchronization context, so blocking on Result does not wait for the request thread;
            // failures arrive wrapped in AggregateException.
            return Task.Run(async () => await GetSapOAuthJwtForProcessIdentityAsync()).Result;
        }

        public static string GetSapOAuthAccessTokenForProcessIdentity()
        {
            var jwtToken = GetSapOAuthJwtForProcessIdentity();
            if (string.IsNullOrEmpty(jwtToken))
            {
                throw new SecurityException("AuthorizationManager.GetSapOAuthAccessTokenForProcessIdentity is failed, Sap OAuth Jwt token For Process Identity is null or empty.");
            }
            return (string)Utility.DeserializeJsonToDictionary(jwtToken)["access_token"];
        }

        public static string RefreshSapOAuthTokenForProcessIdentity()
        {
            return SapAuthorization.RefreshSapOAuthTokenForProcessIdentity("current token");
        }

        /// <summary>
        /// Unlike the logged-on user variant, an empty token throws here instead of reaching
        /// SapAuthorization.
        /// </summary>
        public static bool ValidateSapOAuthTokenForProcessIdentity(string sapJwtToken)
        {
            if (string.IsNullOrEmpty(sapJwtToken))
            {
                throw new SecurityException("AuthorizationManager.ValidateSapOAuthTokenForProcessIdentity is failed, sapJwtToken is null or empty.");
            }
            return SapAuthorization.ValidateSapOAuthToken(sapJwtToken);
        }

        /// <summary>
        /// Only the access_token from the ADFS response is stored, while the SAP token is stored
        /// whole.
        /// </summary>
        private static void AddTokensToNetAppCookie(string adfsToken, string sapToken)
        {
            if (adfsToken != null)
            {
                if (!AdfsConfiguration.IsInitialized)
                    throw new SecurityException(Constants.AdfsConfigurationInitilizationExceptionMessage);

                var dict = Utility.DeserializeJsonToDictionary(adfsToken);
                var accessToken = dict["access_token"] as string;
                var authorizeDecodedToken = AdfsAuthorization.ValidateToken(
                accessToken,
                AdfsConfiguration.SigningCertificateSubjectKeyIdentifier,
                AdfsConfiguration.ValidateAudiencePrefix + AdfsConfiguration.Resource,
                AdfsConfiguration.TokenIssuer);

                // Split with a count of 2 cuts only at the first '.', so the part after it, which
                // is parsed as the JSON claim set, stays intact.
                var tokenPayload = authorizeDecodedToken.ToString().Split(new[] { '.' }, 2)[1];

                var claims = Utility.DeserializeJsonToDictionary(tokenPayload);

                // A token without a upn claim fails here.
                string userPrincipalName = claims["upn"]
                    .ToString();

                var customIdentity = new CustomIdentity();

                customIdentity.SetCookies(userPrincipalName, accessToken, sapToken);

                // HttpResponse.Redirect(string) ends the current response after setting the
                // cookies.
                HttpContext.Current.Response.Redirect(AdfsConfiguration.RedirectUri);
            }
            else
            {
                throw new UnauthorizedAccessException("Unable to authorize user.");
            }
        }

        #region For SAP user context
        /// <summary>
        /// The cache is a static shared by every request; a null, empty or whitespace-only value
        /// triggers a fresh fetch, and any other value is returned as is.
        /// </summary>
        public static async Task<string> GetSapOAuthJwtForProcessIdentityAsync()
        {
            string jwt;
            if (SapAuthorization.SapOauthTokenForProcessIdentity == null || 
                SapAuthorization.SapOauthTokenForProcessIdentity.Trim() == "")
            {
               jwt = await SapAuthorization.GetSapOAuthTokenForProcessIdentityAsync();
               SapAuthorization.SapOauthTokenForProcessIdentity = jwt;
            }
            else
            {
                jwt = SapAuthorization.SapOauthTokenForProcessIdentity;
            }
            return jwt;
        }

        /// <summary>
        /// Fetches a new JWT for the given SAP user on each call and returns its access_token.
        /// </summary>
        public static string GetSapOauthAccessTokenForGenericUser(string sapGenericUserId, string sapGenericUserPassword)
        {
            var jwtToken = GetSapOauthJwtForGenericUser(sapGenericUserId, sapGenericUserPassword);
            return (string)Utility.DeserializeJsonToDictionary(jwtToken)["access_token"];
        }

        public static string GetSapOauthJwtForGenericUser(string sapGenericUserId, string sapGenericUserPassword)
        {
            var jwtToken = SapAuthorization.GetSAPOAuthJwTokenForGenericSapUser(sapGenericUserId, sapGenericUserPassword);
            return jwtToken;
        }
        #endregion

        #region For Adfs user context
        /// <summary>
        /// Thin pass-through to AdfsAuthorization for callers that use this class as their single
        /// entry point.
        /// </summary>
        public static async Task<string> GetAdfsOAuthJwtForWinAppUserUsingAuthCodeAsync()
        {
            return await AdfsAuthorization.GetAdfsOAuthJwtForWinAppUserUsingAuthCodeAsync();
        }

        public static string GetAdfsOAuthJwtForWinAppUserUsingAuthCode()
        {
            return AdfsAuthorization.GetAdfsOAuthJwtForWinAppUserUsingAuthCode();
        }

        /// <summary>
        /// Same empty check and access_token extraction as the synchronous variant below.
        /// </summary>
        public static async Task<string> GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAuthCodeAsync()
        {
            var jwtToken = await GetAdfsOAuthJwtForWinAppUserUsingAuthCodeAsync();
            if (string.IsNullOrEmpty(jwtToken))
            {
                throw new SecurityException("AuthorizationManager.GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAuthCodeAsync is failed, Adfs OAuth Jwt Token For WinAppUser is null or empty.");
            }
            return (string)Utility.DeserializeJsonToDictionary(jwtToken)["access_token"];
        }

        public static string GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAuthCode()
        {
            var jwtToken = GetAdfsOAuthJwtForWinAppUserUsingAuthCode();
            if (string.IsNullOrEmpty(jwtToken))
            {
                throw new SecurityException("AuthorizationManager.GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAuthCode is failed, Adfs OAuth Jwt Token For WinAppUser is null or empty.");
            }
            return (string)Utility.DeserializeJsonToDictionary(jwtToken)["access_token"];
        }

        public static string GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAdal()
        {
            return AdfsAuthorization.GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAdal();
        }

        /// <summary>
        /// Checks a caller-supplied token against the same signing key, audience and issuer used
        /// for the cookie token.
        /// </summary>
        public static bool ValidateWinAppToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new SecurityException("AuthorizationManager.ValidateWinAppToken is failed, token is null or empty.");
            }
            if (!AdfsConfiguration.IsInitialized)
                throw new SecurityException(Constants.AdfsConfigurationInitilizationExceptionMessage);

            var tokenValidation = AdfsAuthorization.ValidateToken(
                token,
                AdfsConfiguration.SigningCertificateSubjectKeyIdentifier,
                AdfsConfiguration.ValidateAudiencePrefix + AdfsConfiguration.Resource,
                AdfsConfiguration.TokenIssuer);

            return tokenValidation != null;
        }

        /// <summary>
        /// Returns the string form of the validated token, the same form whose part after the first
        /// '.' AddTokensToNetAppCookie parses as claims.
        /// </summary>
        public static string GetWinAppJwtFromAccessToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new SecurityException("AuthorizationManager.GetWinAppJwtFromAccessToken is failed, token is null or empty.");
            }
            if (!AdfsConfiguration.IsInitialized)
                throw new SecurityException(Constants.AdfsConfigurationInitilizationExceptionMessage);

            var tokenValidation = AdfsAuthorization.ValidateToken(
                token,
                AdfsConfiguration.SigningCertificateSubjectKeyIdentifier,
                AdfsConfiguration.ValidateAudiencePrefix + AdfsConfiguration.Resource,
                AdfsConfiguration.TokenIssuer);

            return tokenValidation.ToString();
        }
        #endregion
    }
}

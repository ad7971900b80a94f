using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using OAuth.Authorization.Model;
using Xunit;

namespace OAuth.Authorization.Tests
{
    // Jobs 6 to 10 against the ADFS and SAP stand-in (stubs/AdfsSap), which the README test command starts.
    public class StandInJobsTests
    {
        /// <summary>
        /// xUnit creates an instance per test, so each test starts initialized even after
        /// RulesTests cleared the flags.
        /// </summary>
        public StandInJobsTests()
        {
            Settings.Initialize();
        }

        private static string Access(string json) => (string)Utility.DeserializeJsonToDictionary(json)["access_token"];

        [Fact]
        public async Task WinAppUser_GetsAdfsTokenByAuthCode_ThatValidatesAndReads()
        {
            var token = AuthorizationManager.GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAuthCode();
            var tokenAsync = await AuthorizationManager.GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAuthCodeAsync();

            // Tokens from the sync and async paths must both validate.
            Assert.True(AuthorizationManager.ValidateWinAppToken(token));
            Assert.True(AuthorizationManager.ValidateWinAppToken(tokenAsync));
            Assert.Contains("\"upn\":\"jdoe@example.com\"", AuthorizationManager.GetWinAppJwtFromAccessToken(token));
        }

        [Fact]
        public void WinAppUser_ThroughAdal_FailsWithoutItsSignInWindow()
        {
            // ADAL needs an interactive sign-in window. Without one, the failure comes wrapped in
            // SecurityException with the method name leading the message.
            var exception = Assert.Throws<SecurityException>(() => AuthorizationManager.GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAdal());
            Assert.StartsWith("AdfsAuthorization.GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAdal is failed", exception.Message);
        }

        [Fact]
        public void ProcessIdentity_GetsCachedSapToken_AndRefreshesIt()
        {
            SapAuthorization.SapOauthTokenForProcessIdentity = null;

            var jwt = AuthorizationManager.GetSapOAuthJwtForProcessIdentity();

            // The access-token getter returns the access_token of the same cached JWT.
            Assert.Equal(Access(jwt), AuthorizationManager.GetSapOAuthAccessTokenForProcessIdentity());
            Assert.True(AuthorizationManager.ValidateSapOAuthTokenForProcessIdentity(jwt));

            var refreshed = AuthorizationManager.RefreshSapOAuthTokenForProcessIdentity();
            // A refresh yields a new access token and replaces the cached JWT.
            Assert.NotEqual(Access(jwt), Access(refreshed));
            Assert.Equal(refreshed, AuthorizationManager.GetSapOAuthJwtForProcessIdentity());
        }

        [Fact]
        public void GenericUser_GetsSapToken_OnlyWithItsPassword()
        {
            Assert.NotEmpty(AuthorizationManager.GetSapOauthAccessTokenForGenericUser("SAP_GENERIC", "generic-password"));
            // A wrong password surfaces as the HTTP call's WebException, not as SecurityException.
            Assert.Throws<WebException>(() => AuthorizationManager.GetSapOauthJwtForGenericUser("SAP_GENERIC", "wrong-password"));
        }

        [Fact]
        public void ValidateToken_RefusesExpiredForeignAndUnknownlySignedTokens()
        {
            var token = AuthorizationManager.GetAdfsOAuthJwtAccessTokenForWinAppUserUsingAuthCode();
            var audience = AdfsConfiguration.ValidateAudiencePrefix + AdfsConfiguration.Resource;

            var signingCertificate = new X509Certificate2("localhost.pfx", "");
            var expired = new JwtSecurityTokenHandler().CreateEncodedJwt(AdfsConfiguration.TokenIssuer, audience, null,
                DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(-2), new X509SigningCredentials(signingCertificate));
            // A token that expired an hour ago is reported as false rather than thrown.
            Assert.False(AuthorizationManager.ValidateWinAppToken(expired));

            // The library's audience error arrives as the inner exception of SecurityException.
            Assert.IsType<SecurityTokenInvalidAudienceException>(Assert.Throws<SecurityException>(() => AdfsAuthorization.ValidateToken(
                token, AdfsConfiguration.SigningCertificateSubjectKeyIdentifier, "microsoft:identityserver:urn:other", AdfsConfiguration.TokenIssuer)).InnerException);

            // An unknown subject key identifier fails before any signature check, with the
            // certificate-not-found message.
            Assert.Equal(Constants.CertificateNotFoundExceptionMessage, Assert.Throws<SecurityException>(() => AdfsAuthorization.ValidateToken(
                token, "00112233445566778899AABBCCDDEEFF00112233", audience, AdfsConfiguration.TokenIssuer)).Message);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using OAuth.Authorization;
using OAuth.Authorization.Model;
using Xunit;

// The configuration classes are static: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OAuth.Authorization.Tests
{
    public class RulesTests
    {
        [Fact]
        public void Utility_EncryptsDecodesAndLinearizes()
        {
            var encrypted = Utility.Encrypt("token.payload", "key-one");
            Assert.Equal("token.payload", Utility.Decrypt(encrypted, "key-one"));
            // A wrong key must raise SecurityException rather than return unreadable text.
            Assert.Throws<System.Security.SecurityException>(() => Utility.Decrypt(encrypted, "key-two"));
            // The same text and key give different ciphertext each time, so tests compare
            // decrypted text, never ciphertext.
            Assert.NotEqual(encrypted, Utility.Encrypt("token.payload", "key-one"));
            Assert.Equal("Müller-Straße", Utility.Decrypt(Utility.Encrypt("Müller-Straße", "key-one"), "key-one"));

            Assert.Equal("<a> x </a>", Utility.DecodeFromBase64(Utility.EncodeToBase64("<a> x </a>")));
            // The XML declaration and whitespace between elements are dropped, and an empty
            // element is written as "<c />" with a space.
            Assert.Equal("<a><b>1</b><c /></a>", Utility.LinearizeXml("<?xml version=\"1.0\"?>\n<a>\n  <b>1</b>\n  <c/>\n</a>"));

            // The log must hold just these two lines afterwards, so the call passing false starts
            // the file over.
            Utility.LogAction("first", false);
            Utility.LogAction("second");
            // Log.txt sits beside the library's assembly.
            var log = Path.Combine(Path.GetDirectoryName(typeof(Utility).Assembly.Location), "Log.txt");
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(log));
        }

        [Fact]
        public void ParsePlantsClaims_SplitsSapAndLegacyCodes()
        {
            var claims = new Dictionary<string, object>
            {
                { "upn", "jdoe@example.com" },
                { "Plant.Read", new object[] { "1000-P100", "2000", "All Plants" } }
            };

            var parsed = CustomIdentity.ParsePlantsClaims(claims);

            // "1000-P100" splits at the hyphen: P100 goes to Plant.Read and 1000 to the legacy
            // list. "2000" has no SAP part, so it is only legacy. "All Plants" stays in both
            // lists.
            Assert.Equal(new[] { "P100", "All Plants" }, (List<string>)parsed["Plant.Read"]);
            Assert.Equal(new[] { "1000", "2000", "All Plants" }, (List<string>)parsed["Plant.Read.Legacy"]);
            var lookup = (Dictionary<string, string>)parsed["Plant.Read.LegacyLookup"];
            Assert.Equal("P100", lookup["1000"]);
            Assert.Equal("", lookup["2000"]);
            Assert.Equal("All Plants", lookup["All Plants"]);

            // An already parsed dictionary comes back as the same instance, and its codes are not
            // split a second time.
            Assert.Same(parsed, CustomIdentity.ParsePlantsClaims(parsed));
            Assert.Equal(new[] { "P100", "All Plants" }, (List<string>)parsed["Plant.Read"]);
            Assert.Throws<SecurityException>(() => CustomIdentity.ParsePlantsClaims(null));
        }

        [Fact]
        public void SapToken_IsValidUntilAMinuteBeforeItExpires()
        {
            // With 3600 seconds the token is valid. With 30 it is already inside the one-minute
            // margin, so it counts as expired.
            Assert.True(SapAuthorization.ValidateSapOAuthToken(
                SapAuthorization.AddExpiryTimeToJwt("{\"access_token\":\"a\",\"expires_in\":3600}")));
            Assert.False(SapAuthorization.ValidateSapOAuthToken(
                SapAuthorization.AddExpiryTimeToJwt("{\"access_token\":\"a\",\"expires_in\":30}")));
        }

        [Fact]
        public void Calls_BeforeInitializeVariables_AreRefused()
        {
            // These flags are static and shared, which is why parallel tests are disabled.
            AdfsConfiguration.IsInitialized = false;
            SapConfiguration.IsInitialized = false;

            Assert.Equal("AdfsConfiguration is not initialized.",
                Assert.Throws<SecurityException>(() => AuthorizationManager.ValidateWinAppToken("token")).Message);
            Assert.Equal("SapConfiguration is not initialized.",
                Assert.Throws<SecurityException>(() => SapAuthorization.GetSapOAuthTokenByAuthCode("code")).Message);

            // Initializing again leaves later tests with a working configuration.
            Settings.Initialize();
            Assert.Equal("https%3a%2f%2flocalhost%2foauth-authorization-tests", SapConfiguration.UrlEncodedRedirectUri);
        }
    }
}

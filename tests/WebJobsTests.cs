using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace OAuth.Authorization.Tests
{
    // Jobs 2 to 5 through the example site (example/) as a browser goes, across it and the stand-in.
    public class WebJobsTests
    {
        private const string Site = "http://localhost:8080/Default.aspx";

        /// <summary>
        /// Redirects are followed by Browse. The cookie container keeps the sign-in session across
        /// requests.
        /// </summary>
        private static HttpClient Browser() =>
            new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });

        // Follows redirects as a browser does: Mono's HttpClient does not follow them from https to http.
        private static string Browse(HttpClient browser, string url)
        {
            var address = new Uri(url);
            // Gives up after 10 hops so a redirect loop cannot hang the test.
            for (var redirects = 0; redirects < 10; redirects++)
            {
                var response = browser.GetAsync(address).Result;
                if (response.Headers.Location == null)
                    return response.Content.ReadAsStringAsync().Result;
                // Location may be relative, so it is resolved against the current address.
                address = new Uri(address, response.Headers.Location);
            }
            throw new InvalidOperationException("Too many redirects from " + url);
        }

        /// <summary>
        /// Returns the text inside the element with this id, or "" when no such element appears.
        /// </summary>
        private static string Shown(string page, string id) => Regex.Match(page, $"id=\"{id}\">([^<]*)<").Groups[1].Value;

        [Fact]
        public void WebSignIn_ShowsTheUserPlantsAndAValidToken()
        {
            var page = Browse(Browser(), Site);

            Assert.Equal("jdoe@example.com", Shown(page, "upn"));
            Assert.Equal("P100,All Plants", Shown(page, "plants"));
            Assert.Equal("1000,2000,All Plants", Shown(page, "legacy"));
            Assert.Equal("True", Shown(page, "token-valid"));
            // Without ?sap=1 the page has no SAP section at all.
            Assert.DoesNotContain("sap-valid", page);
        }

        [Fact]
        public void WebSignInWithSap_ShowsAValidSapToken_ThatRefreshes()
        {
            var browser = Browser();
            var page = Browse(browser, Site + "?sap=1");

            Assert.Equal("jdoe@example.com", Shown(page, "upn"));
            Assert.Equal("True", Shown(page, "token-valid"));
            Assert.Equal("True", Shown(page, "sap-valid"));

            // The same browser keeps the signed-in session, so the refresh works on that session's
            // SAP token.
            var refreshed = Shown(Browse(browser, Site + "?refresh=1"), "sap-refreshed");
            Assert.NotEmpty(refreshed);
            Assert.NotEqual(Shown(page, "sap-access"), refreshed);
        }
    }
}

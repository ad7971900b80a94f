/*
 * Static values filled from appSettings by SapAuthorization.InitializeVariables, which sets
 * IsInitialized only after validation passes. SapAuthUrl, SapTokenServiceUrl and AdfsSignInUrl are
 * format strings. EncryptionKey is loaded there but is not validated.
 */
namespace OAuth.Authorization.Model
{
    public static class SapConfiguration
    {
        public static string SapClientId { get; set; }

        public static string SapAuthUrl { get; set; }

        public static string SapInstanceWithPort { get; set; }

        public static string SapScope { get; set; }

        public static string RedirectUri { get; set; }

        public static string SapSecretKey { get; set; }

        public static string SapTokenServiceUrl { get; set; }

        public static string UrlEncodedRedirectUri { get; set; }

        public static string AdfsSignInUrl { get; set; }

        public static string AdfsInstance { get; set; }

        public static bool IsInitialized { get; set; }

        public static string EncryptionKey { get; set; }
    }
}

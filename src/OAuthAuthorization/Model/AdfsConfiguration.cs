/*
 * Process-wide settings kept as static mutable properties, so every thread and caller sees the
 * same values and the last assignment wins. IsInitialized is a separate flag and is not tied to
 * the other values. The Url-encoded entries are independent properties, not computed from
 * RedirectUri or Resource.
 */
namespace OAuth.Authorization.Model
{
    public static class AdfsConfiguration
    {
        public static string AdfsInstance { get; set; }

        public static string ClientId { get; set; }

        public static string Resource { get; set; }

        public static string ValidateAudiencePrefix { get; set; }

        public static string UseProxy { get; set; }

        public static string TokenIssuer { get; set; }

        public static string RedirectUri { get; set; }

        public static string UrlEncodedRedirectUri { get; set; }

        public static string UrlEncodedResource { get; set; }

        public static string AdfsAuthUrl { get; set; }

        public static string AdfsTokenServiceUrl { get; set; }

        public static string SigningCertificateSubjectKeyIdentifier { get; set; }
   
        public static string AdfsAuthorityUrl { get; set; }

        public static string AdfsRelyingParty { get; set; }

        public static bool IsInitialized { get; set; }
    }
}

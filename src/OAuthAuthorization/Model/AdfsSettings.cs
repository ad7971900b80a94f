/*
 * Instance-based holder for three string settings, unlike the static configuration classes.
 */
namespace OAuth.Authorization.Model
{
    public class AdfsSettings
    {
        public string SigningCertificateSubjectKeyIdentifier { get; set; }
        public string Resource { get; set; }
        public string TokenIssuer { get; set; }
    }
}

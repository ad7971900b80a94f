/*
 * Holds fixed exception messages for missing configuration or a missing ADFS signing certificate,
 * kept as static readonly strings.
 */
namespace OAuth.Authorization
{
    public static class Constants
    {
        /// <summary>
        /// Thrown by AuthorizationManager and CustomIdentity before any ADFS token validation.
        /// </summary>
        public static readonly string AdfsConfigurationInitilizationExceptionMessage = "AdfsConfiguration is not initialized.";

        public static readonly string SapConfigurationInitilizationExceptionMessage = "SapConfiguration is not initialized.";

        public static readonly string AdfsConfigurationAdfsAuthorityUrlInitilizationExceptionMessage ="AdfsConfiguration.AdfsAuthorityUrl is not initialized.";

        public static readonly string CertificateNotFoundExceptionMessage = "Adfs Certificate not found in local store.";
    }
}

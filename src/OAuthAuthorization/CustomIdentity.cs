/*
 * Carries the signed-in user's tokens across requests. A forms authentication ticket's UserData
 * holds a random cookie name, and cookies under that name and that name plus "_sap" hold the ADFS
 * access token and the optional SAP token. Both are encrypted with the EncryptionKey app setting.
 * SetCookies writes this set at sign-in; on later requests an instance built from the ticket
 * decrypts the cookies on each property read, and TokenClaims revalidates the ADFS token before
 * reshaping its plant claims.
 */
namespace OAuth.Authorization
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IdentityModel.Tokens;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.Web;
    using System.Web.Security;
    using Model;

    public class CustomIdentity : IIdentity
    {
        /// <summary>
        /// Request-time instances are built from the decrypted forms ticket; Name and both cookie
        /// lookups read through it.
        /// </summary>
        public CustomIdentity(FormsAuthenticationTicket ticket)
        {            
            Ticket = ticket;
        }

        public string AuthenticationType => "Custom";

        /// <summary>
        /// Reports authenticated unconditionally; the token itself is validated only when
        /// TokenClaims is read.
        /// </summary>
        public bool IsAuthenticated => true;

        public string Name
        {
            get
            {
                return Ticket.Name;
            }
        }

        public FormsAuthenticationTicket Ticket { get; }

        public Dictionary<string, object> TokenClaims => ConvertCookieToClaims(TokenFromCookie);

        /// <summary>
        /// Decrypted again on every read; a missing cookie passes null to Utility.Decrypt.
        /// </summary>
        public string TokenFromCookie =>
            Utility.Decrypt(HttpContext.Current.Request.Cookies[this.Ticket.UserData]?.Value, EncryptionKey);

        public string GetSapTokenForLoggedOnUser =>
            Utility.Decrypt(HttpContext.Current.Request.Cookies[this.Ticket.UserData + "_sap"]?.Value, EncryptionKey);

        /// <summary>
        /// Read once at type initialization and shared by encryption and decryption.
        /// </summary>
        private static readonly string EncryptionKey = ConfigurationManager.AppSettings["EncryptionKey"];

        /// <summary>
        /// Leaves Ticket null, so only SetCookies is usable; Name and the token properties would
        /// throw.
        /// </summary>
        public CustomIdentity()
        {
        }

        public static Dictionary<string, object> ConvertCookieToClaims(string userDataString)
        {
            if (string.IsNullOrEmpty(userDataString))
            {
                throw new SecurityException("CustomIdentity.ConvertCookieToClaims is failed, token claims is null or empty.");
            }

            if (!AdfsConfiguration.IsInitialized)
                throw new SecurityException(Constants.AdfsConfigurationInitilizationExceptionMessage);
            
            var authorizeDecodedToken = AdfsAuthorization.ValidateToken(
                userDataString,
                AdfsConfiguration.SigningCertificateSubjectKeyIdentifier,
                AdfsConfiguration.ValidateAudiencePrefix + AdfsConfiguration.Resource, //validateAudienceValueRegex
                AdfsConfiguration.TokenIssuer);

            // Plant claims are reshaped after validation, so callers see the converted lists
            // rather than the raw token values.
            return ParsePlantsClaims(AdfsAuthorization.ConvertTokenToDict(authorizeDecodedToken));
        }

        public void SetCookies(string userPrincipalName, string userData, string sapLoggedOnUserToken = "")
        {
            var ticket = FormsAuthentication.GetAuthCookie(userPrincipalName, false);
            var authenticationTicket = FormsAuthentication.Decrypt(ticket.Value);

            // GetRandomFileName gives a random 8.3 name such as "k2m4xq7z.p1w"; removing the dot
            // yields the 11-character cookie name "k2m4xq7zp1w".
            var cookieKey = Path.GetRandomFileName().Replace(".", "");

            if (authenticationTicket == null)
            {
                throw new SecurityException("CustomIdentity.SetCookies is failed, FormsAuthenticationTicket is null.");
            }
            // The ticket is rebuilt because its UserData cannot be changed; every field is copied
            // and UserData is set to the cookie name.
            var newAuthenticationTicket = new FormsAuthenticationTicket(authenticationTicket.Version,
                authenticationTicket.Name, authenticationTicket.IssueDate, authenticationTicket.Expiration,
                authenticationTicket.IsPersistent, cookieKey);

            ticket.Value = FormsAuthentication.Encrypt(newAuthenticationTicket);
            HttpContext.Current.Response.Cookies.Add(ticket);
            // Neither token cookie sets Expires, so both are session cookies, and the forms cookie
            // was requested as non-persistent.
            HttpContext.Current.Response.Cookies.Add(new HttpCookie(cookieKey, Utility.Encrypt(userData, EncryptionKey)));

            // A null or blank SAP token writes no _sap cookie, so GetSapTokenForLoggedOnUser later
            // finds no cookie.
            if (sapLoggedOnUserToken != null && sapLoggedOnUserToken.Trim() != "")
            {
                HttpContext.Current.Response.Cookies.Add(new HttpCookie(cookieKey+"_sap", Utility.Encrypt(sapLoggedOnUserToken, EncryptionKey)));
            }
        }

        /// <summary>
        /// Rewrites Plant.Read in place into three entries: Plant.Read as a list of SAP codes,
        /// Plant.Read.Legacy as a list of legacy codes, and Plant.Read.LegacyLookup mapping each
        /// legacy code to its SAP code. If all three keys already exist, or Plant.Read is absent,
        /// the dictionary is returned unchanged.
        /// </summary>
        public static Dictionary<string, object> ParsePlantsClaims(Dictionary<string, object> claims)
        {
            if (claims == null)
            {
                throw new SecurityException("CustomIdentity.ParsePlantsClaims is failed, claims is null.");
            }

            bool isDoublePlant = claims.ContainsKey("Plant.Read") && claims.ContainsKey("Plant.Read.Legacy") && claims.ContainsKey("Plant.Read.LegacyLookup");

            if (isDoublePlant)
                return claims;

            var isSinglePlant = claims.ContainsKey("Plant.Read");

            List<string> legacyPlantCodes = new List<string>();
            List<string> sapPlantCodes = new List<string>();
            Dictionary<string, string> dictionaryCodes = new Dictionary<string, string>();

            if (isSinglePlant)
            {
                if (claims.TryGetValue("Plant.Read", out object claim))
                {
                    var valueType = claim.GetType();
                    object[] values;
                    if (valueType.IsArray)
                        values = claim as object[];
                    else
                        values = new object[] { claim };

                    values?.ToList().ForEach(x =>
                    {
                        // Examples: "1234-ABCD" adds 1234 to legacy, ABCD to SAP and 1234→ABCD to
                        // the lookup; "1234-" and "1234" both add 1234 to legacy and 1234→"" to
                        // the lookup; "All Plants" enters both lists and maps to itself. Entries
                        // with an empty first part or more than one '-' are skipped, and a
                        // repeated first part makes Dictionary.Add throw.
                        var sapPlant = x.ToString().Trim().Split(new[] { '-' });
                        if (!string.IsNullOrEmpty(sapPlant[0]))
                        {
                            if (sapPlant.Length == 2)
                            {
                                //"0" represents Legacy Plant Code - as adfs groups don't have SAP Plant Codes
                                legacyPlantCodes.Add(sapPlant[0]);

                                if (!string.IsNullOrEmpty(sapPlant[1]))
                                    sapPlantCodes.Add(sapPlant[1]);

                                dictionaryCodes.Add(sapPlant[0], sapPlant[1]);
                            }
                            else if (sapPlant.Length == 1)
                            {
                                if (sapPlant[0].Contains("All Plants"))
                                {
                                    sapPlantCodes.Add(sapPlant[0]);
                                    dictionaryCodes.Add(sapPlant[0], sapPlant[0]);
                                }
                                else dictionaryCodes.Add(sapPlant[0], "");
                                legacyPlantCodes.Add(sapPlant[0]);
                            }
                        }
                    });

                    // All three keys are removed first so the Add calls cannot hit existing keys;
                    // this also drops any lone Legacy or LegacyLookup claim from the token.
                    claims.Remove("Plant.Read");
                    claims.Remove("Plant.Read.Legacy");
                    claims.Remove("Plant.Read.LegacyLookup");

                    //replace with new one
                    claims.Add("Plant.Read", sapPlantCodes);
                    claims.Add("Plant.Read.Legacy", legacyPlantCodes);
                    claims.Add("Plant.Read.LegacyLookup", dictionaryCodes);
                }
            }
            return claims;
        }
    }
}

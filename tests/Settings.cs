using System.Web.Util;

namespace OAuth.Authorization.Tests
{
    internal static class Settings
    {
        static Settings()
        {
            // Mono: outside an ASP.NET host, System.Web's configured encoder takes over ConfigurationManager,
            // and App.config's appSettings are lost from then on; a plain encoder keeps them.
            HttpEncoder.Current = new HttpEncoder();
        }

        /// <summary>
        /// Every test class calls this before using ADFS or SAP calls, since RulesTests clears the
        /// initialized flags.
        /// </summary>
        public static void Initialize()
        {
            AdfsAuthorization.InitializeVariables();
            SapAuthorization.InitializeVariables();
        }
    }
}

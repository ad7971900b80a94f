<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="OAuth.Authorization" %>
<script runat="server">
    // The page at RedirectUri: ?sap=1 signs in with ADFS and SAP, ?refresh=1 refreshes the SAP token.
    void Page_Load(object sender, EventArgs e)
    {
        if (!(User is CustomPrincipal))
        {
            if (Request.QueryString["sap"] != null)
                Session["sap"] = Request.QueryString["sap"] == "1";
            AuthorizationManager.AuthorizeUser(Session["sap"] as bool? ?? false);
            return;
        }

        var claims = AuthorizationManager.GetApplicationClaimsFromCookie();
        Output.Text = "<p>Signed in as <b id=\"name\">" + Server.HtmlEncode(User.Identity.Name) + "</b></p>" +
            "<p>upn: <span id=\"upn\">" + Server.HtmlEncode(claims["upn"].ToString()) + "</span></p>" +
            "<p>SAP plants: <span id=\"plants\">" + Server.HtmlEncode(string.Join(",", (List<string>)claims["Plant.Read"])) + "</span></p>" +
            "<p>Legacy plants: <span id=\"legacy\">" + Server.HtmlEncode(string.Join(",", (List<string>)claims["Plant.Read.Legacy"])) + "</span></p>" +
            "<p>Application token valid: <span id=\"token-valid\">" + AuthorizationManager.ValidateApplicationToken() + "</span></p>";

        if (Request.Cookies[((CustomIdentity)User.Identity).Ticket.UserData + "_sap"] != null)
        {
            Output.Text += "<p>SAP token valid: <span id=\"sap-valid\">" + AuthorizationManager.ValidateSapOAuthTokenForLoggedOnUser() + "</span></p>" +
                "<p>SAP access token: <span id=\"sap-access\">" + Server.HtmlEncode(AuthorizationManager.GetSapOAuthAccessTokenForLoggedOnUserFromCookie()) + "</span></p>" +
                "<p><a href=\"Default.aspx?refresh=1\">Refresh the SAP token</a></p>";
            if (Request.QueryString["refresh"] == "1")
                Output.Text += "<p>Refreshed SAP access token: <span id=\"sap-refreshed\">" + Server.HtmlEncode((string)Utility.DeserializeJsonToDictionary(
                    AuthorizationManager.RefreshSapOauthTokenForLoggedOnUser())["access_token"]) + "</span></p>";
        }
    }
</script>
<html>
<head><title>OAuth.Authorization example</title></head>
<body><asp:Literal ID="Output" runat="server" /></body>
</html>

<%@ Application Language="C#" %>
<%@ Import Namespace="System.Web.Security" %>
<%@ Import Namespace="OAuth.Authorization" %>
<script runat="server">
    // The host's part: the library's settings at start, and the principal that AuthorizationManager reads.
    void Application_Start(object sender, EventArgs e)
    {
        AdfsAuthorization.InitializeVariables();
        SapAuthorization.InitializeVariables();
    }

    void Application_PostAuthenticateRequest(object sender, EventArgs e)
    {
        var cookie = Request.Cookies[FormsAuthentication.FormsCookieName];
        var ticket = cookie == null ? null : FormsAuthentication.Decrypt(cookie.Value);
        if (ticket != null)
            Context.User = new CustomPrincipal(new CustomIdentity(ticket));
    }
</script>

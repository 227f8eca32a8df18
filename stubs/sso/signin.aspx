<%@ Page Language="C#" %>
<%@ Import Namespace="System.Xml" %>
<script runat="server">
    // Stands in for the sign-in portal's signin page: a right SSOID and password make a token, posted as
    // UserDetails to the application named by ru (its URL from appSettings "app:NAME"), else to the sso page.
    protected void Page_Load(object sender, EventArgs e)
    {
        XmlElement user = Portal.User(Request.Form["SSOID"]);
        if (user != null && user.GetAttribute("password") == Request.Form["Password"])
        {
            string app = ConfigurationManager.AppSettings["app:" + Request.QueryString["ru"]];
            Portal.PostForm(Response, app ?? "sso", app == null ? "userdetails" : "UserDetails", Portal.NewToken(user.GetAttribute("SSOID")));
            return;
        }
        Response.Write("<html><body><h1>Sign in</h1>" + (Request.Form["SSOID"] != null ? "<p>Wrong SSOID or password.</p>" : ""));
        Response.Write("<form method='post'>SSOID <input name='SSOID'> Password <input name='Password' type='password'> <input type='submit' value='Sign in'></form></body></html>");
    }
</script>

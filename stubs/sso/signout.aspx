<%@ Page Language="C#" %>
<script runat="server">
    // Stands in for the sign-in portal's signout page: ends the posted token, then goes to ru where given.
    protected void Page_Load(object sender, EventArgs e)
    {
        Portal.End(Request.Form["userdetails"]);
        if (!string.IsNullOrEmpty(Request.QueryString["ru"]))
            Response.Redirect(Request.QueryString["ru"]);
        else
            Response.Write("<html><body><h1>Signed out</h1><a href='signin'>Sign in</a></body></html>");
    }
</script>

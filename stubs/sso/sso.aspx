<%@ Page Language="C#" %>
<script runat="server">
    // Stands in for the sign-in portal's own page for the posted token's user.
    protected void Page_Load(object sender, EventArgs e)
    {
        string SSOID = Portal.TokenUser(Request.Form["userdetails"]);
        Response.Write("<html><body><h1>Sign-in portal</h1>" + (SSOID == null ? "Not signed in." : "Signed in as " + HttpUtility.HtmlEncode(SSOID) + "."));
        Response.Write(" <a href='signin?ru=example'>Sign in to the example</a></body></html>");
    }
</script>

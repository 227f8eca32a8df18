<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="DRAVOMEX" %>
<%@ Import Namespace="SqlDBHelper" %>
<script runat="server">
    // The example: ?do= calls a public member of DRAVOMEX.SSO and writes what it returned (?app= names the
    // application to SSO); without ?do= it shows the Customers table and the CustomersIn procedure.
    protected void Page_Load(object sender, EventArgs e)
    {
        NameValueCollection q = Request.QueryString;
        using (SSO sso = q["app"] == null ? new SSO() : new SSO(q["app"]))
        {
            switch (q["do"])
            {
                case "login":
                    if (q["ru"] != null)
                        sso.Login(q["ru"]);
                    else
                        sso.Login();
                    break;
                case "create":
                    if (q["host"] != null)
                        sso.AddHost(q["host"]);
                    Response.Write(sso.CreateSSOSession());
                    break;
                case "auth":
                    Response.Write(sso.SSOAuthentication(q["id"], q["password"]));
                    break;
                case "session":
                    SSOTokenDetail token = sso.GetSessionValue();
                    Response.Write(token == null ? "no session" : Server.HtmlEncode(token.SSOID + " " + string.Join(",", token.Roles)));
                    break;
                case "user":
                    SSOUserDetail user = sso.GetUserDetail(q["id"], q["wsuser"], q["wspassword"]);
                    if (user == null)
                        Response.Write("no user");
                    else
                        foreach (System.Reflection.PropertyInfo p in typeof(SSOUserDetail).GetProperties())
                            Response.Write(p.Name + "=" + Server.HtmlEncode((string)p.GetValue(user, null)) + "<br>");
                    break;
                case "increase":
                    Response.Write(sso.IncreaseSession());
                    break;
                case "back":
                    sso.BackToSSO();
                    break;
                case "signout":
                    if (q["ru"] != null)
                        sso.SSOSignoutWithRedirect(q["ru"]);
                    else
                        sso.SSOSignout();
                    break;
                default:
                    DataLayer dataLayer = new DataLayer();
                    Write(dataLayer.filltbl("select * from Customers order by id"));
                    Write(dataLayer.ExecuteDataTable("CustomersIn", "@city", q["city"] ?? "Jaipur"));
                    Response.Write("<a href='?do=login&amp;ru=example'>Sign in</a>");
                    break;
            }
        }
    }

    private void Write(DataTable dt)
    {
        Response.Write("<table border='1'>");
        foreach (DataRow row in dt.Rows)
        {
            Response.Write("<tr>");
            foreach (object value in row.ItemArray)
                Response.Write("<td>" + Server.HtmlEncode(Convert.ToString(value)) + "</td>");
            Response.Write("</tr>");
        }
        Response.Write("</table>");
    }
</script>

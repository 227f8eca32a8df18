// Stands in for the sign-in service: its users come from App_Data/users.xml and its tokens are held in memory
// with an expiry. Shared by SSOWS.asmx and the portal pages signin, signout and sso.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Hosting;
using System.Xml;

/// <summary>
/// Tokens are GUID strings mapped to an SSOID and an expiry twenty minutes ahead, both dictionaries
/// guarded by one lock on tokenUsers; Extend resets the expiry, and User rereads users.xml each
/// call, matching SSOID ignoring case.
/// </summary>
public static class Portal
{
    private static Dictionary<string, string> tokenUsers = new Dictionary<string, string>();
    private static Dictionary<string, DateTime> tokenExpiry = new Dictionary<string, DateTime>();

    public static XmlElement User(string SSOID)
    {
        XmlDocument users = new XmlDocument();
        users.Load(HostingEnvironment.MapPath("~/App_Data/users.xml"));
        foreach (XmlElement user in users.DocumentElement.ChildNodes)
        {
            if (string.Equals(user.GetAttribute("SSOID"), SSOID, StringComparison.OrdinalIgnoreCase))
                return user;
        }
        return null;
    }

    public static string NewToken(string SSOID)
    {
        string token = Guid.NewGuid().ToString("N");
        lock (tokenUsers)
        {
            tokenUsers[token] = SSOID;
            tokenExpiry[token] = DateTime.Now.AddMinutes(20);
        }
        return token;
    }

    public static string TokenUser(string token)
    {
        lock (tokenUsers)
        {
            if (token == null || !tokenUsers.ContainsKey(token) || tokenExpiry[token] < DateTime.Now)
                return null;
            return tokenUsers[token];
        }
    }

    public static bool Extend(string token)
    {
        lock (tokenUsers)
        {
            if (TokenUser(token) == null)
                return false;
            tokenExpiry[token] = DateTime.Now.AddMinutes(20);
            return true;
        }
    }

    public static void End(string token)
    {
        lock (tokenUsers)
        {
            if (token != null)
                tokenUsers.Remove(token);
        }
    }

    public static void PostForm(HttpResponse response, string url, string name, string value)
    {
        response.Write("<html><body onload='document.forms[0].submit()'><form method='post' action='" + HttpUtility.HtmlAttributeEncode(url) + "'>");
        response.Write("<input type='hidden' name='" + name + "' value='" + HttpUtility.HtmlAttributeEncode(value) + "'><input type='submit' value='Continue'></form></body></html>");
    }
}

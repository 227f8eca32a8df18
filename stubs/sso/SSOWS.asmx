<%@ WebService Language="C#" Class="SSOWS" %>
// Stands in for the sign-in web service: the four methods that DRAVOMEX.SSOWS.SSOWS calls, over Portal.
using System.Configuration;
using System.Reflection;
using System.Web.Services;
using System.Xml;

[WebService(Namespace = "http://tempuri.org/")]
public class SSOWS : WebService
{
    [WebMethod]
    public bool SSOAuthentication(string SSOID, string Password)
    {
        XmlElement user = Portal.User(SSOID);
        return user != null && user.GetAttribute("password") == Password;
    }

    [WebMethod]
    public bool IncreaseSessionTime(string token)
    {
        return Portal.Extend(token);
    }

    [WebMethod]
    public SSOTokenDetail GetTokenDetailXML(string token)
    {
        string SSOID = Portal.TokenUser(token);
        if (SSOID == null)
            return null;
        return new SSOTokenDetail() { sAMAccountName = SSOID, Roles = Portal.User(SSOID).GetAttribute("roles").Split(',') };
    }

    [WebMethod]
    public SSOUserDetail GetUserDetailXML(string SSOID, string WebServiceUserName, string WebServicePassword)
    {
        XmlElement user = Portal.User(SSOID);
        if (user == null || WebServiceUserName != ConfigurationManager.AppSettings["WebServiceUserName"] || WebServicePassword != ConfigurationManager.AppSettings["WebServicePassword"])
            return null;
        SSOUserDetail detail = new SSOUserDetail();
        foreach (FieldInfo field in typeof(SSOUserDetail).GetFields())
            field.SetValue(detail, user.GetAttribute(field.Name));
        return detail;
    }
}

public class SSOTokenDetail
{
    public string sAMAccountName;
    public string[] Roles;
}

public class SSOUserDetail
{
    public string aadhaarId, bhamashahId, bhamashahMemberId, l, dateOfBirth, departmentId, department, designation, displayName, employeeNumber;
    public string gender, mailOfficial, mailPersonal, mobile, jpegPhoto, postalAddress, postalCode, SSOID, st, telephoneNumber;
}

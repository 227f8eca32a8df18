/*
 * Calls the sign-in web service over SOAP. Each method passes its arguments in order to
 * SoapHttpClientProtocol.Invoke under the operation's name, then casts the first returned value to
 * the declared type. The endpoint is read from settings when the proxy is built. The two response
 * classes are filled by XML deserialisation, so their field names must match the service's
 * elements.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace DRAVOMEX.SSOWS
{
    [WebServiceBinding(Name = "SSOWSSoap", Namespace = "http://tempuri.org/")]
    public class SSOWS : SoapHttpClientProtocol
    {
        public SSOWS()
        {
            // Url is set once here; assigning it again later points this instance at another
            // service.
            this.Url = Properties.Settings.Default.DRAVOMEX_SSOWS_SSOWS;
        }

        [SoapDocumentMethod("http://tempuri.org/SSOAuthentication")]
        public bool SSOAuthentication(string SSOID, string Password)
        {
            // Invoke returns the results as an array with the return value at index 0; a SOAP
            // fault arrives as an exception, not as false.
            return (bool)this.Invoke("SSOAuthentication", new object[] { SSOID, Password })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/IncreaseSessionTime")]
        public bool IncreaseSessionTime(string token)
        {
            return (bool)this.Invoke("IncreaseSessionTime", new object[] { token })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetTokenDetailXML")]
        public SSOTokenDetail GetTokenDetailXML(string token)
        {
            return (SSOTokenDetail)this.Invoke("GetTokenDetailXML", new object[] { token })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetUserDetailXML")]
        public SSOUserDetail GetUserDetailXML(string SSOID, string WebServiceUserName, string WebServicePassword)
        {
            return (SSOUserDetail)this.Invoke("GetUserDetailXML", new object[] { SSOID, WebServiceUserName, WebServicePassword })[0];
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class SSOTokenDetail
    {
        public string sAMAccountName;
        public string[] Roles;
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class SSOUserDetail
    {
        /// <summary>
        /// Short names such as l, st and jpegPhoto are kept because XmlSerializer matches public
        /// fields to element names exactly.
        /// </summary>
        public string aadhaarId, bhamashahId, bhamashahMemberId, l, dateOfBirth, departmentId, department, designation, displayName, employeeNumber;
        public string gender, mailOfficial, mailPersonal, mobile, jpegPhoto, postalAddress, postalCode, SSOID, st, telephoneNumber;
    }
}

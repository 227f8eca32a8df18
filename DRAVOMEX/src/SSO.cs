/*
 * Runs single sign-on for an ASP.NET web app through the current HttpContext. It accepts a
 * user-details token posted from an allowed referring host and stores it in a one-hour cookie. It
 * then resolves that token through the SSOWS web service into token or user-profile objects.
 * Sign-in, sign-out and return navigation write a small auto-submitting HTML form that posts to an
 * address built from SSO_BASE_URL, and then end the request. Sign-out and return navigation first
 * expire the token cookie and the ASP.NET session cookie and abandon the session. Most methods
 * read HttpContext.Current, so they must run inside a request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using DRAVOMEX.SSOWS;

namespace DRAVOMEX
{
    public class SSO : IDisposable
    {
        /// <summary>
        /// Passed to Login(string) as the return target when CreateSSOSession rejects a request; it
        /// stays null with the parameterless constructor, and then Login() is used instead.
        /// </summary>
        private string appName;
        /// <summary>
        /// Hosts that a Referer must match, ignoring case, before CreateSSOSession accepts a posted
        /// token; it is seeded with the SSO_HOST setting.
        /// </summary>
        private List<string> validHosts;
        /// <summary>
        /// Service client field, which is assigned a new instance by each method that uses it
        /// rather than being reused across calls.
        /// </summary>
        private SSOWS.SSOWS SSOWS;
        /// <summary>
        /// Set by Dispose(bool) so that the cleanup runs at most once.
        /// </summary>
        private bool disposed = false;
        
        public SSO()
        {
            validHosts = new List<string>() { Properties.Settings.Default.SSO_HOST };
        }

        public SSO(string appName)
        {
            this.appName = appName;
            
            validHosts = new List<string>() { Properties.Settings.Default.SSO_HOST };
        }

        
        /// <summary>
        /// Appends without checking for duplicates; a host only counts for CreateSSOSession calls
        /// made after it is added.
        /// </summary>
        public void AddHost(string hostAddress)
        {
            validHosts.Add(hostAddress);
        }

        /// <summary>
        /// Returns true only when the referrer's host is in validHosts and the form carries
        /// UserDetails; that value is then stored in the session cookie. Any other case writes the
        /// sign-in redirect page, which ends the request, and returns false.
        /// </summary>
        public bool CreateSSOSession()
        {
            bool isSuccessful = true;
            HttpCookie cookie;

            try
            {
                // A request with no Referer header, such as one typed into the address bar, is
                // rejected at once.
                if (HttpContext.Current.Request.UrlReferrer != null)
                {
                    if (validHosts.Exists(x => string.Equals(x, HttpContext.Current.Request.UrlReferrer.Host, StringComparison.OrdinalIgnoreCase)))
                        isSuccessful = true;
                    else
                        isSuccessful = false;
                }
                else
                {
                    isSuccessful = false;
                }

                // A matching referrer still fails without the posted field, so a plain link from
                // the portal leads to a sign-in redirect.
                if (isSuccessful && HttpContext.Current.Request.Form["UserDetails"] != null)
                {
                    cookie = new HttpCookie("DRAVOMEX");
                    cookie.Value = HttpContext.Current.Request.Form["UserDetails"];
                    cookie.Path = "/";
                    // Expiry is one hour from local server time; IncreaseSession pushes it out by
                    // another hour.
                    cookie.Expires = DateTime.Now.AddHours(1);
                    HttpContext.Current.Response.Cookies.Add(cookie);
                    isSuccessful = true;
                }
                else
                {
                    isSuccessful = false;
                }

                if (!isSuccessful)
                {
                    // appName, when set, goes to the sign-in page as the ru return value.
                    if (!string.IsNullOrEmpty(appName))
                        Login(appName);
                    else
                        Login();
                }
            }
            catch
            {
                isSuccessful = false;
                throw;
            }

            return isSuccessful;
        }

        /// <summary>
        /// Passes the credentials straight to the service and returns its verdict. It uses a local
        /// client, not the field, and lets any service exception propagate.
        /// </summary>
        public bool SSOAuthentication(string SSOID, string Password)
        {
            try
            {
                SSOWS.SSOWS ssoWS = new SSOWS.SSOWS();
                return ssoWS.SSOAuthentication(SSOID, Password);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Asks the service to extend the session for the cookie's token. Only when the service
        /// agrees is the cookie's expiry reset to one hour from now. Returns false when there is no
        /// cookie or the service refuses.
        /// </summary>
        public bool IncreaseSession()
        {
            bool retVal = false;

            try
            {
                if (HttpContext.Current.Request.Cookies["DRAVOMEX"] != null)
                {
                    SSOWS = new DRAVOMEX.SSOWS.SSOWS();
                    if (SSOWS.IncreaseSessionTime(HttpContext.Current.Request.Cookies["DRAVOMEX"].Value))
                    {
                        retVal = true;

                        // The request cookie is sent back in the response because a browser only
                        // updates the expiry when it receives the cookie again.
                        HttpCookie cookie = HttpContext.Current.Request.Cookies["DRAVOMEX"];
                        if (cookie != null)
                        {
                            cookie.Expires = DateTime.Now.AddHours(1);
                            HttpContext.Current.Response.Cookies.Add(cookie);
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Prefers a freshly posted UserDetails value over the cookie, so it also works on the same
        /// request as CreateSSOSession, before the cookie has reached the browser. Returns null
        /// when neither source gives a non-empty token or the service returns no detail.
        /// </summary>
        public SSOTokenDetail GetSessionValue()
        {
            string tokenDetails = null;
            DRAVOMEX.SSOWS.SSOTokenDetail ssoTokenDetail;

            try
            {
                SSOWS = new DRAVOMEX.SSOWS.SSOWS();

                if (HttpContext.Current.Request.Form["UserDetails"] != null)
                {
                    tokenDetails = HttpContext.Current.Request.Form["UserDetails"];
                }
                else if (HttpContext.Current.Request.Cookies["DRAVOMEX"] != null)
                {
                    tokenDetails = HttpContext.Current.Request.Cookies["DRAVOMEX"].Value;
                }

                if (!string.IsNullOrEmpty(tokenDetails))
                {
                    ssoTokenDetail = SSOWS.GetTokenDetailXML(tokenDetails);
                    if (ssoTokenDetail != null)
                        return new SSOTokenDetail() { SSOID = ssoTokenDetail.sAMAccountName, Roles = ssoTokenDetail.Roles };
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                tokenDetails = null;
                ssoTokenDetail = null;
            }

            return null;
        }

        /// <summary>
        /// Fetches the profile for SSOID using separate web service credentials and copies it field
        /// by field, or returns null when the service returns nothing.
        /// </summary>
        public SSOUserDetail GetUserDetail(string SSOID, string WebServiceUserName, string WebServicePassword)
        {
            DRAVOMEX.SSOWS.SSOUserDetail ssoUserDetail;

            try
            {
                SSOWS = new DRAVOMEX.SSOWS.SSOWS();
                ssoUserDetail = SSOWS.GetUserDetailXML(SSOID, WebServiceUserName, WebServicePassword);
                if (ssoUserDetail != null)
                {
                    return new SSOUserDetail()
                    {
                        AadhaarId = ssoUserDetail.aadhaarId,
                        BhamashahId = ssoUserDetail.bhamashahId,
                        BhamashahMemberId = ssoUserDetail.bhamashahMemberId,
                        City = ssoUserDetail.l,
                        DateOfBirth = ssoUserDetail.dateOfBirth,
                        DepartmentId = ssoUserDetail.departmentId,
                        DepartmentName = ssoUserDetail.department,
                        Designation = ssoUserDetail.designation,
                        DisplayName = ssoUserDetail.displayName,
                        EmployeeNumber = ssoUserDetail.employeeNumber,
                        Gender = ssoUserDetail.gender,
                        MailOfficial = ssoUserDetail.mailOfficial,
                        MailPersonal = ssoUserDetail.mailPersonal,
                        Mobile = ssoUserDetail.mobile,
                        Photo = ssoUserDetail.jpegPhoto,
                        PostalAddress = ssoUserDetail.postalAddress,
                        PostalCode = ssoUserDetail.postalCode,
                        SSOID = ssoUserDetail.SSOID,
                        State = ssoUserDetail.st,
                        TelephoneNumber = ssoUserDetail.telephoneNumber
                    };

                }
            }
            catch
            {
                throw;
            }
            finally
            {
                ssoUserDetail = null;
            }

            return null;
        }

        /// <summary>
        /// Uses the cookie token, or an empty string when there is no cookie, so the portal still
        /// receives a userdetails field.
        /// </summary>
        public void BackToSSO()
        {
            try
            {
                if (HttpContext.Current.Request.Cookies["DRAVOMEX"] != null)
                {
                    BackToSSO(HttpContext.Current.Request.Cookies["DRAVOMEX"].Value);
                }
                else
                {
                    BackToSSO("");
                }
            }
            catch
            {
                throw;
            }
        }

        public void BackToSSO(string token)
        {
            // Cookies and session are cleared first because PostToken ends the request; the token
            // has already been read by the caller.
            ClearSessionCookies();
            PostToken(Properties.Settings.Default.SSO_BASE_URL + "sso", new Dictionary<string, string> { { "userdetails", token } });
        }

        /// <summary>
        /// Same cookie-or-empty pattern as BackToSSO, but it targets the signout endpoint.
        /// </summary>
        public void SSOSignout()
        {
            try
            {
                if (HttpContext.Current.Request.Cookies["DRAVOMEX"] != null)
                {
                    SSOSignout(HttpContext.Current.Request.Cookies["DRAVOMEX"].Value);
                }
                else
                {
                    SSOSignout("");
                }
            }
            catch
            {
                throw;
            }
        }

        public void SSOSignout(string token)
        {
            ClearSessionCookies();
            PostToken(Properties.Settings.Default.SSO_BASE_URL + "signout", new Dictionary<string, string> { { "userdetails", token } });
        }

        public void SSOSignoutWithRedirect(string returnUrl)
        {
            try
            {
                if (HttpContext.Current.Request.Cookies["DRAVOMEX"] != null)
                {
                    SSOSignoutWithRedirect(HttpContext.Current.Request.Cookies["DRAVOMEX"].Value, returnUrl);
                }
                else
                {
                    SSOSignoutWithRedirect("", returnUrl);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The return URL is URL-encoded into the ru query value, so "/home?a=1" is sent as
        /// "%2fhome%3fa%3d1".
        /// </summary>
        public void SSOSignoutWithRedirect(string token, string returnUrl)
        {
            ClearSessionCookies();
            PostToken(Properties.Settings.Default.SSO_BASE_URL + "signout?ru=" + HttpUtility.UrlEncode(returnUrl), new Dictionary<string, string> { { "userdetails", token } });
        }

        public void Login()
        {
            RedirectToUrl(Properties.Settings.Default.SSO_BASE_URL + "signin");
        }

        /// <summary>
        /// A null or empty ru falls back to the plain signin address; a non-empty ru is appended as
        /// given.
        /// </summary>
        public void Login(string ru)
        {
            if (!string.IsNullOrEmpty(ru))
                RedirectToUrl(Properties.Settings.Default.SSO_BASE_URL + "signin?ru=" + ru);
            else
                RedirectToUrl(Properties.Settings.Default.SSO_BASE_URL + "signin");
        }

        /// <summary>
        /// Writes a page whose script submits postForm by POST to url 200 ms after load. Each data
        /// pair becomes a hidden input, with key and value attribute-encoded. A full-screen loading
        /// overlay is drawn in the meantime, with its image taken from SSO_BASE_URL.
        /// </summary>
        public void PostToken(string url, Dictionary<string, string> data)
        {
            StringBuilder sbHtml = new StringBuilder();

            try
            {
                sbHtml.Append("<html><head>");
                sbHtml.Append("<script>function post(){ setTimeout(function() { document.postForm.submit(); }, 200); }</script>");
                sbHtml.Append("</head>");
                sbHtml.Append("<body onload='post()'>");
                sbHtml.AppendFormat("<form id='postForm' name='postForm' action='{0}' method='post'>", HttpUtility.HtmlAttributeEncode(url));

                sbHtml.Append("<div id='sso_load' style='position: absolute;top: 0;left: 0;margin: 0;width: 100%;height: 100%;z-index: 9999!important;background: no-repeat center center #fff;text-align: center;font-size: 40px;font-family:Arial'>");
                sbHtml.Append("<div id='sso_load_centered' style='transform: translate(0%,10%) !important;-webkit-transform: translate(0%,10%) !important;-moz-transform: translate(0%,10%) !important;-o-transform: translate(0%,10%) !important;-ms-transform: translate(0%,10%) !important;'>");

                sbHtml.AppendFormat("<div id='sso_app' style='margin-bottom: 25px;'>Please wait while you are being redirected back to<br><span style='font-weight:bold;'>{0}</span></div>", "Pelmelio Single Sign On");
                sbHtml.AppendFormat("<img src='{0}images/loading.gif' style='width:25%' />", Properties.Settings.Default.SSO_BASE_URL);

                foreach (var pair in data)
                {
                    sbHtml.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\">", HttpUtility.HtmlAttributeEncode(pair.Key), HttpUtility.HtmlAttributeEncode(pair.Value));
                }
                sbHtml.Append("</div></div>");
                sbHtml.Append("</form></body></html>");

                // Flush sends the page before SuppressContent drops anything written later;
                // CompleteRequest then skips the rest of the pipeline, though the caller's code
                // after this call still runs.
                HttpContext.Current.Response.Write(sbHtml.ToString());
                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.SuppressContent = true;
                HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
            catch
            {
                throw;
            }
            finally
            {
                sbHtml = null;
            }
        }

        /// <summary>
        /// Builds the same page as PostToken but with no hidden fields, so the browser sends an
        /// empty POST to url; Login uses it to reach the sign-in page.
        /// </summary>
        public void RedirectToUrl(string url)
        {
            StringBuilder sbHtml = new StringBuilder();

            try
            {
                sbHtml.Append("<html><head>");
                sbHtml.Append("<script>function post(){ setTimeout(function() { document.postForm.submit(); }, 200); }</script>");
                sbHtml.Append("</head>");
                sbHtml.Append("<body onload='post()'>");
                sbHtml.AppendFormat("<form id='postForm' name='postForm' action='{0}' method='post'>", HttpUtility.HtmlAttributeEncode(url));

                sbHtml.Append("<div id='sso_load' style='position: absolute;top: 0;left: 0;margin: 0;width: 100%;height: 100%;z-index: 9999!important;background: no-repeat center center #fff;text-align: center;font-size: 40px;font-family:Arial'>");
                sbHtml.Append("<div id='sso_load_centered' style='transform: translate(0%,10%) !important;-webkit-transform: translate(0%,10%) !important;-moz-transform: translate(0%,10%) !important;-o-transform: translate(0%,10%) !important;-ms-transform: translate(0%,10%) !important;'>");

                sbHtml.AppendFormat("<div id='sso_app' style='margin-bottom: 25px;'>Please wait while you are being redirected to<br><span style='font-weight:bold;'>{0}</span></div>", "Pelmelio Single Sign On");
                sbHtml.AppendFormat("<img src='{0}images/loading.gif' style='width:25%' />", Properties.Settings.Default.SSO_BASE_URL);

                sbHtml.Append("</div></div>");
                sbHtml.Append("</form></body></html>");

                HttpContext.Current.Response.Write(sbHtml.ToString());
                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.SuppressContent = true;
                HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
            catch
            {
                throw;
            }
            finally
            {
                sbHtml = null;
            }
        }

        /// <summary>
        /// Expires both cookies by sending them back with a date one year in the past, and ends the
        /// session. It needs session state to be available on the request.
        /// </summary>
        private static void ClearSessionCookies()
        {
            if (HttpContext.Current.Request.Cookies["DRAVOMEX"] != null)
            {
                var c = HttpContext.Current.Request.Cookies["DRAVOMEX"];
                c.Expires = DateTime.Now.AddYears(-1);
                HttpContext.Current.Response.Cookies.Add(c);
                c = null;
            }

            // Abandon only takes effect at the end of the request, so the contents are also
            // emptied now for code that still runs.
            HttpContext.Current.Session.Clear();
            HttpContext.Current.Session.Abandon();
            HttpContext.Current.Session.RemoveAll();

            if (HttpContext.Current.Request.Cookies["ASP.NET_SessionId"] != null)
            {
                var c = HttpContext.Current.Request.Cookies["ASP.NET_SessionId"];
                c.Expires = DateTime.Now.AddYears(-1);
                HttpContext.Current.Response.Cookies.Add(c);
                c = null;
            }
        }

        /// <summary>
        /// Only drops references to the fields; the finalizer is suppressed because this call has
        /// already done that cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When disposing is false (from the finalizer), the fields are left untouched; the flag is
        /// set in both cases.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            if (disposing)
            {
                appName = null;
                validHosts = null;
                this.SSOWS = null;
            }
            disposed = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called.
        /// </summary>
        ~SSO()
        {
            Dispose(false);
        }
    }
}

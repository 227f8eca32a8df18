/*
 * Holds the account name and roles that GetSessionValue resolves from a token.
 */
namespace DRAVOMEX
{
    public class SSOTokenDetail
    {
        public string SSOID { get; set; }
        public string[] Roles { get; set; }
    }
}

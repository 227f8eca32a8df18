/*
 * Holds a user's profile as plain string properties with readable names. It is separate from the
 * SOAP type of the same name in DRAVOMEX.SSOWS, whose fields keep the service's own element names.
 */
namespace DRAVOMEX
{
    public class SSOUserDetail
    {
        public string AadhaarId { get; set; }
        public string BhamashahId { get; set; }
        public string BhamashahMemberId { get; set; }
        public string City { get; set; }
        /// <summary>
        /// The date of birth is kept as text and is never parsed as a date.
        /// </summary>
        public string DateOfBirth { get; set; }
        public string DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public string Designation { get; set; }
        public string DisplayName { get; set; }
        public string EmployeeNumber { get; set; }
        public string Gender { get; set; }
        public string MailOfficial { get; set; }
        public string MailPersonal { get; set; }
        public string Mobile { get; set; }
        public string Photo { get; set; }
        public string PostalAddress { get; set; }
        public string PostalCode { get; set; }
        public string SSOID { get; set; }
        public string State { get; set; }
        public string TelephoneNumber { get; set; }
    }
}

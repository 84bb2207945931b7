// Stand-in for Redemption: a contact item with the fields the contact converter uses.
using System;
using System.Linq;

namespace Redemption
{
    public enum rdoGender
    {
        rdoUnspecified = 0,
        rdoFemale = 1,
        rdoMale = 2
    }

    public class RDOContactItem : RDOMail
    {
        internal RDOContactItem(RDOFolder parent) : base(parent, "IPM.Contact")
        {
        }

        public string NickName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Profession { get; set; }
        public string CompanyName { get; set; }
        public string Department { get; set; }
        public string JobTitle { get; set; }
        public DateTime Birthday { get; set; }
        public rdoGender Gender { get; set; }
        public string Email1Address { get; set; }
        public string Email1DisplayName { get; set; }
        public string Email2Address { get; set; }
        public string Email2DisplayName { get; set; }
        public string Email3Address { get; set; }
        public string Email3DisplayName { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string Home2TelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string Business2TelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string HomeFaxNumber { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string HomeAddressStreet { get; set; }
        public string HomeAddressCity { get; set; }
        public string HomeAddressState { get; set; }
        public string HomeAddressPostalCode { get; set; }
        public string HomeAddressCountry { get; set; }
        public string BusinessAddressStreet { get; set; }
        public string BusinessAddressCity { get; set; }
        public string BusinessAddressState { get; set; }
        public string BusinessAddressPostalCode { get; set; }
        public string BusinessAddressCountry { get; set; }
        public string OtherAddressStreet { get; set; }
        public string OtherAddressCity { get; set; }
        public string OtherAddressState { get; set; }
        public string OtherAddressPostalCode { get; set; }
        public string OtherAddressCountry { get; set; }
        public string PersonalHomePage { get; set; }
        public string BusinessHomePage { get; set; }
        public string IMAddress { get; set; }

        /// <summary>
        /// This is read-only in this stub and only joins the five parts. Redemption's HomeAddress
        /// can also be set, as Outlook's can.
        /// </summary>
        public string HomeAddress
        {
            get { return JoinAddress(HomeAddressStreet, HomeAddressCity, HomeAddressState, HomeAddressPostalCode, HomeAddressCountry); }
        }

        public string BusinessAddress
        {
            get { return JoinAddress(BusinessAddressStreet, BusinessAddressCity, BusinessAddressState, BusinessAddressPostalCode, BusinessAddressCountry); }
        }

        public string OtherAddress
        {
            get { return JoinAddress(OtherAddressStreet, OtherAddressCity, OtherAddressState, OtherAddressPostalCode, OtherAddressCountry); }
        }

        /// <summary>The non-empty parts, one line each; empty when all parts are empty.</summary>
        private static string JoinAddress(params string[] parts)
        {
            return string.Join("\r\n", parts.Where(p => !string.IsNullOrEmpty(p)));
        }
    }
}

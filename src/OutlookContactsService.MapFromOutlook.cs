/*
 * Builds a UnifiedContact from a late-bound Outlook contact item by reading one named property per
 * field through SafeGet, with the birthday handled by GetBirthdayString.
 */
using System;
using SelveLor.Models;

namespace SelveLor.Services
{
    public partial class OutlookContactsService : IDisposable
    {
        /// <summary>
        /// Property names travel as strings against a dynamic item, so a misspelt name still
        /// compiles. Only the Business address and fax are read, the Outlook Title property fills
        /// Salutation, and Body fills Notes.
        /// </summary>
        private UnifiedContact MapFromOutlook(dynamic ci) => new UnifiedContact
        {
            OutlookEntryId = SafeGet(ci, "EntryID"),
            FirstName = SafeGet(ci, "FirstName"),
            LastName = SafeGet(ci, "LastName"),
            Company = SafeGet(ci, "CompanyName"),
            JobTitle = SafeGet(ci, "JobTitle"),
            Email = SafeGet(ci, "Email1Address"),
            EmailSecondary = SafeGet(ci, "Email2Address"),
            PhoneWork = SafeGet(ci, "BusinessTelephoneNumber"),
            PhoneMobile = SafeGet(ci, "MobileTelephoneNumber"),
            PhoneHome = SafeGet(ci, "HomeTelephoneNumber"),
            Fax = SafeGet(ci, "BusinessFaxNumber"),
            Street = SafeGet(ci, "BusinessAddressStreet"),
            City = SafeGet(ci, "BusinessAddressCity"),
            PostalCode = SafeGet(ci, "BusinessAddressPostalCode"),
            State = SafeGet(ci, "BusinessAddressState"),
            Country = SafeGet(ci, "BusinessAddressCountry"),
            Website = SafeGet(ci, "WebPage"),
            Notes = SafeGet(ci, "Body"),
            Salutation = SafeGet(ci, "Title"),
            Birthday = GetBirthdayString(ci)
        };
    }
}

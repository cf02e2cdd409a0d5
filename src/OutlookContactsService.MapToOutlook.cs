/*
 * Copies contact data between a UnifiedContact and a late-bound contact item: one helper reads the
 * item's Birthday as a "yyyy-MM-dd" string, the other writes the model's fields onto the item.
 * Both treat dates in year 1900 or earlier as no date.
 */
using System;
using SelveLor.Models;

namespace SelveLor.Services
{
    public partial class OutlookContactsService : IDisposable
    {
        private string GetBirthdayString(dynamic ci)
        {
            try
            {
                // Any exception here, or a value that is not a DateTime, falls through to the
                // empty-string return.
                var val = ci.GetType().InvokeMember("Birthday", System.Reflection.BindingFlags.GetProperty, null, ci, null);
                if (val is DateTime dt)
                {
                    if (dt.Year > 1900 && dt != DateTime.MinValue) // Ensure it's a valid non-pseudo-NULL date
                    {
                        return dt.ToString("yyyy-MM-dd");
                    }
                }
            }
            catch { }
            return "";
        }

        private void MapToOutlook(UnifiedContact contact, dynamic ci)
        {
            ci.FirstName = contact.FirstName;
            ci.LastName = contact.LastName;
            ci.CompanyName = contact.Company;
            ci.JobTitle = contact.JobTitle;
            ci.Email1Address = contact.Email;
            // Only this field is skipped when empty, so an existing Email2Address survives; the
            // other fields are overwritten even with null.
            if (!string.IsNullOrEmpty(contact.EmailSecondary)) ci.Email2Address = contact.EmailSecondary;
            ci.BusinessTelephoneNumber = contact.PhoneWork;
            ci.MobileTelephoneNumber = contact.PhoneMobile;
            ci.HomeTelephoneNumber = contact.PhoneHome;
            ci.BusinessFaxNumber = contact.Fax;
            ci.BusinessAddressStreet = contact.Street;
            ci.BusinessAddressCity = contact.City;
            ci.BusinessAddressPostalCode = contact.PostalCode;
            ci.BusinessAddressState = contact.State;
            ci.BusinessAddressCountry = contact.Country;
            ci.WebPage = contact.Website;
            ci.Body = contact.Notes;
            ci.Title = contact.Salutation;
            
            // Parsing uses the current culture; "1985-03-14" is stored, while "1900-01-01" or
            // unparsable text leaves Birthday unchanged.
            if (!string.IsNullOrEmpty(contact.Birthday) && DateTime.TryParse(contact.Birthday, out var dt) && dt.Year > 1900)
            {
                ci.Birthday = dt;
            }
        }
    }
}

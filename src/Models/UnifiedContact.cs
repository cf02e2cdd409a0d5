using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SelveLor.Models;

/// <summary>
/// Gemeinsames Kontaktmodell beider Seiten (Outlook und Telefonanlage).
/// </summary>
public class UnifiedContact
{
    /// <summary>Die Kontaktfelder, die Outlook und die Telefonanlagen verwalten; Grundlage von <see cref="GetHash"/>.</summary>
    public static readonly IReadOnlyList<string> VcardFelder = new[]
    {
        nameof(FirstName), nameof(LastName), nameof(Company), nameof(JobTitle), nameof(Email),
        nameof(EmailSecondary), nameof(PhoneWork), nameof(PhoneMobile), nameof(PhoneHome), nameof(Fax),
        nameof(Street), nameof(City), nameof(PostalCode), nameof(State), nameof(Country),
        nameof(Website), nameof(Notes), nameof(Salutation), nameof(Title), nameof(Birthday)
    };

    public string OutlookEntryId { get; set; } = "";
    public string CyterenId { get; set; } = "";

    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Company { get; set; } = "";
    public string JobTitle { get; set; } = "";
    public string Email { get; set; } = "";
    public string EmailSecondary { get; set; } = "";
    public string PhoneWork { get; set; } = "";
    public string PhoneMobile { get; set; } = "";
    public string PhoneHome { get; set; } = "";
    public string Fax { get; set; } = "";
    public string Street { get; set; } = "";
    public string City { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string State { get; set; } = "";
    public string Country { get; set; } = "";
    public string Website { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Salutation { get; set; } = "";
    public string Title { get; set; } = "";
    public string Birthday { get; set; } = "";

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            var name = $"{FirstName} {LastName}".Trim();
            if (name.Length > 0) return name;
            if (!string.IsNullOrEmpty(Company)) return Company;
            if (!string.IsNullOrEmpty(Email)) return Email;
            return new[] { PhoneWork, PhoneMobile, PhoneHome, Fax }.FirstOrDefault(p => !string.IsNullOrEmpty(p)) ?? "";
        }
    }

    /// <summary>SHA-256 (hex) ueber alle verwalteten Felder, ohne die beiden IDs.</summary>
    public string GetHash()
    {
        var text = string.Join("\u001f", VcardFelder.Select(f => (string?)GetType().GetProperty(f)!.GetValue(this) ?? ""));
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}

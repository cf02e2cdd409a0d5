using SelveLor.Models;

namespace SelveLor.Services;

/// <summary>
/// Ordnet einem Kontakt den passenden Kontakt der anderen Seite (CYTEREN/Outlook) zu.
///
/// Umgesetzte Regeln:
/// - exakte E-Mail-Uebereinstimmung
/// - Vorname + Nachname identisch, sofern die Seiten keine abweichenden E-Mails tragen
/// - beide Seiten ohne Namen, gleiche Firma und gemeinsame Telefonnummer,
///   sofern keine abweichenden E-Mails
/// - beide Seiten reine Nummerneintraege (ohne Name, Firma, E-Mail) mit gemeinsamer Telefonnummer
/// </summary>
public static class ContactMatcher
{
    /// <summary>
    /// The first candidate that passes IsMatch wins, so candidate order decides between several
    /// matches. Returns null for a null or empty list.
    /// </summary>
    public static UnifiedContact? FindMatch(UnifiedContact contact, List<UnifiedContact> candidates)
    {
        if (candidates == null || candidates.Count == 0)
            return null;

        foreach (var other in candidates)
        {
            if (IsMatch(contact, other))
                return other;
        }
        return null;
    }

    public static bool IsMatch(UnifiedContact a, UnifiedContact b)
    {
        bool aHasName = !string.IsNullOrEmpty(a.FirstName) || !string.IsNullOrEmpty(a.LastName);
        bool bHasName = !string.IsNullOrEmpty(b.FirstName) || !string.IsNullOrEmpty(b.LastName);

        bool emailMatch = !string.IsNullOrEmpty(a.Email) && !string.IsNullOrEmpty(b.Email)
            && a.Email.Equals(b.Email, StringComparison.OrdinalIgnoreCase);

        bool nameMatch = aHasName && bHasName
            && (a.FirstName ?? "").Equals(b.FirstName ?? "", StringComparison.OrdinalIgnoreCase)
            && (a.LastName ?? "").Equals(b.LastName ?? "", StringComparison.OrdinalIgnoreCase);

        bool phoneMatch = SharedPhone(a, b);

        bool companyMatch = !string.IsNullOrEmpty(a.Company) && !string.IsNullOrEmpty(b.Company)
            && a.Company.Equals(b.Company, StringComparison.OrdinalIgnoreCase);

        // When both sides carry different emails, this blocks the name and company rules; rule 4
        // already requires no email at all.
        bool hasEmailOnBothSides = !string.IsNullOrEmpty(a.Email) && !string.IsNullOrEmpty(b.Email);

        // 1) E-Mail eindeutig
        if (emailMatch)
            return true;

        // 2) Vor- UND Nachname identisch
        if (nameMatch && !hasEmailOnBothSides)
            return true;

        // 3) beide Seiten ohne Namen, gleiche Firma und gemeinsame Telefonnummer
        bool aHasNoNameAtAll = string.IsNullOrEmpty(a.FirstName) && string.IsNullOrEmpty(a.LastName);
        bool bHasNoNameAtAll = string.IsNullOrEmpty(b.FirstName) && string.IsNullOrEmpty(b.LastName);
        // Example: two nameless entries with company "Acme", no conflicting emails and a shared
        // number match.
        if (phoneMatch && companyMatch && aHasNoNameAtAll && bHasNoNameAtAll && !hasEmailOnBothSides)
            return true;

        // 4) beide Seiten reine Nummerneintraege (ohne Name, Firma und E-Mail)
        //    mit gemeinsamer Telefonnummer
        if (phoneMatch && IsBareNumberEntry(a) && IsBareNumberEntry(b))
            return true;

        // Everything else stays unmatched, e.g. same company and number but names present.
        return false;
    }

    private static bool IsBareNumberEntry(UnifiedContact c) =>
        string.IsNullOrEmpty(c.FirstName) && string.IsNullOrEmpty(c.LastName)
        && string.IsNullOrEmpty(c.Company) && string.IsNullOrEmpty(c.Email);

    public static bool SharedPhone(UnifiedContact a, UnifiedContact b)
    {
        var setA = PhoneSet(a);
        // An entry without usable numbers never shares a phone, so the second set is not built.
        if (setA.Count == 0) return false;
        var setB = PhoneSet(b);
        return setB.Count > 0 && setA.Overlaps(setB);
    }

    private static HashSet<string> PhoneSet(UnifiedContact c)
    {
        var s = new HashSet<string>();
        // Fax counts as a number too. After normalization, numbers shorter than 5 characters are
        // dropped, e.g. "12-34" becomes "1234" and is ignored.
        foreach (var p in new[] { c.PhoneWork, c.PhoneMobile, c.PhoneHome, c.Fax })
        {
            var n = NormalizePhone(p);
            // Mindest-Stellenzahl, damit kurze/falsche Nummern nicht greifen
            if (n.Length >= 5) s.Add(n);
        }
        return s;
    }

    /// <summary>Telefonnummer auf Ziffern (und fuehrendes +) normalisieren.</summary>
    public static string NormalizePhone(string phone)
    {
        // Null or empty input becomes "", which PhoneSet then discards.
        if (string.IsNullOrEmpty(phone)) return "";
        // Keeps every digit and every '+', wherever it appears.
        var digits = new string(phone.Where(c => char.IsDigit(c) || c == '+').ToArray());
        // fuehrende Laenderkennung vereinheitlichen
        if (digits.StartsWith("+49")) digits = "0" + digits.Substring(3);
        else if (digits.StartsWith("0049")) digits = "0" + digits.Substring(4);
        else if (digits.StartsWith("+")) digits = digits.Substring(1);
        // Examples: "+49 (30) 1234" and "0049 30 1234" both become "0301234"; "+1 555 0100"
        // becomes "15550100".
        return digits;
    }
}

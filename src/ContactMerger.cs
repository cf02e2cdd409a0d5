using System;
using System.Collections.Generic;
using System.Linq;
using SelveLor.Models;

namespace SelveLor.Services
{
    /// <summary>
    /// Feldweise Zusammenfuehrung von Kontakten - geteilte Hilfsmethoden fuer den
    /// Abgleich- und den Zusammenfuehr-Lauf.
    /// WICHTIG: ValuesEqual nutzt denselben Feldkatalog (Fields) wie Merge, damit beide
    /// Gleichheit identisch definieren - insb. IsPhone-Normalisierung.
    /// </summary>
    public static class ContactMerger
    {
        /// <summary>
        /// One entry of the field catalog; Get and Set read and write the same property of a
        /// UnifiedContact, and Key is the lookup name used by GetValue and ValuesEqual.
        /// </summary>
        private class FieldDef
        {
            public string Key, Label;
            public Func<UnifiedContact, string> Get;
            public Action<UnifiedContact, string> Set;
            public bool IsPhone; // true = Telefonnummern-Normalisierung beim Vergleich
        }

        /// <summary>
        /// Merge, FillEmptyInto, FilledFieldCount and ValuesEqual all walk this one list, so a
        /// property left out here is never merged, filled, counted or compared; the order also sets
        /// the order of reported conflicts.
        /// </summary>
        private static readonly FieldDef[] Fields =
        {
            new FieldDef { Key = "FirstName",     Label = "Vorname",         Get = c => c.FirstName,     Set = (c, v) => c.FirstName = v },
            new FieldDef { Key = "LastName",      Label = "Nachname",        Get = c => c.LastName,      Set = (c, v) => c.LastName = v },
            new FieldDef { Key = "Company",       Label = "Firma",           Get = c => c.Company,       Set = (c, v) => c.Company = v },
            new FieldDef { Key = "JobTitle",      Label = "Position",        Get = c => c.JobTitle,      Set = (c, v) => c.JobTitle = v },
            new FieldDef { Key = "Email",         Label = "E-Mail",          Get = c => c.Email,         Set = (c, v) => c.Email = v },
            new FieldDef { Key = "EmailSecondary",Label = "E-Mail 2",        Get = c => c.EmailSecondary,Set = (c, v) => c.EmailSecondary = v },
            new FieldDef { Key = "PhoneWork",     Label = "Telefon",         Get = c => c.PhoneWork,     Set = (c, v) => c.PhoneWork = v, IsPhone = true },
            new FieldDef { Key = "PhoneMobile",   Label = "Mobil",           Get = c => c.PhoneMobile,   Set = (c, v) => c.PhoneMobile = v, IsPhone = true },
            new FieldDef { Key = "PhoneHome",     Label = "Telefon privat",  Get = c => c.PhoneHome,     Set = (c, v) => c.PhoneHome = v, IsPhone = true },
            new FieldDef { Key = "Fax",           Label = "Fax",             Get = c => c.Fax,           Set = (c, v) => c.Fax = v, IsPhone = true },
            new FieldDef { Key = "Street",        Label = "Strasse",         Get = c => c.Street,        Set = (c, v) => c.Street = v },
            new FieldDef { Key = "City",          Label = "Ort",             Get = c => c.City,          Set = (c, v) => c.City = v },
            new FieldDef { Key = "PostalCode",    Label = "PLZ",             Get = c => c.PostalCode,    Set = (c, v) => c.PostalCode = v },
            new FieldDef { Key = "State",         Label = "Bundesland",      Get = c => c.State,         Set = (c, v) => c.State = v },
            new FieldDef { Key = "Country",       Label = "Land",            Get = c => c.Country,       Set = (c, v) => c.Country = v },
            new FieldDef { Key = "Website",       Label = "Webseite",        Get = c => c.Website,       Set = (c, v) => c.Website = v },
            new FieldDef { Key = "Notes",         Label = "Notizen",         Get = c => c.Notes,         Set = (c, v) => c.Notes = v },
            new FieldDef { Key = "Salutation",    Label = "Anrede",          Get = c => c.Salutation,    Set = (c, v) => c.Salutation = v },
            new FieldDef { Key = "Title",         Label = "Titel",           Get = c => c.Title,         Set = (c, v) => c.Title = v },
            new FieldDef { Key = "Birthday",      Label = "Geburtstag",      Get = c => c.Birthday,      Set = (c, v) => c.Birthday = v },
        };

        /// <summary>
        /// Fuellt NUR die leeren Felder des Ziels aus den Quellen (bestehende Werte
        /// bleiben). Erster nicht-leerer Wert gewinnt. Rueckgabe: ob sich
        /// am Ziel etwas geaendert hat.
        /// </summary>
        public static bool FillEmptyInto(UnifiedContact target, IEnumerable<UnifiedContact> sources)
        {
            bool changed = false;
            // Materialized once because the source list is walked again for every catalog field; a
            // null source list fills nothing and returns false.
            var srcList = sources?.ToList() ?? new List<UnifiedContact>();
            foreach (var f in Fields)
            {
                // A target value that is present is never overwritten, even by a longer or newer
                // value from a duplicate.
                if (!string.IsNullOrEmpty(f.Get(target))) continue;
                // Sources are tried in list order, so for each empty field the earliest duplicate
                // with a value wins; later duplicates only help with fields still empty.
                foreach (var s in srcList)
                {
                    string v = f.Get(s);
                    if (!string.IsNullOrEmpty(v)) { f.Set(target, v); changed = true; break; }
                }
            }
            return changed;
        }

        /// <summary>Anzahl gefuellter Katalog-Felder.</summary>
        public static int FilledFieldCount(UnifiedContact c)
            => c == null ? 0 : Fields.Count(f => !string.IsNullOrEmpty(f.Get(c)));

        /// <summary>Feldwert per Katalog-Key; unbekannter Key liefert "".</summary>
        public static string GetValue(UnifiedContact c, string key)
        {
            if (c == null || string.IsNullOrEmpty(key)) return "";
            var f = Fields.FirstOrDefault(x => x.Key == key);
            // An unknown key gives null for f, so the method returns "" instead of throwing.
            return f?.Get(c) ?? "";
        }

        /// <summary>Wert-Gleichheit am Katalog-Key (Telefon-normalisiert).</summary>
        public static bool ValuesEqual(string key, string a, string b)
        {
            // An unknown key falls back to the case-insensitive text comparison rather than phone
            // normalization.
            var f = Fields.FirstOrDefault(x => x.Key == key);
            return Equal(a ?? "", b ?? "", f?.IsPhone == true);
        }

        /// <summary>
        /// 3-Way-Merge: baseOutlook/baseCyteren = Snapshot der letzten Sync-Begegnung (null = erstes Mal).
        /// Ergebnis traegt EntryId der Outlook-Kopie und CyterenId der Cyteren-Kopie; nur die
        /// Katalog-Felder werden gemergt.
        /// </summary>
        public static (UnifiedContact merged, List<FieldConflict> conflicts) Merge(
            UnifiedContact baseOutlook, UnifiedContact baseCyteren,
            UnifiedContact outlook, UnifiedContact cyteren, bool outlookWins)
        {
            // Only the two ids and the catalog fields are carried over; any other property of
            // outlook or cyteren is absent from the result.
            var merged = new UnifiedContact
            {
                OutlookEntryId = outlook.OutlookEntryId,
                CyterenId = cyteren.CyterenId
            };

            var conflicts = new List<FieldConflict>();

            foreach (var f in Fields)
            {
                string vO = f.Get(outlook) ?? "";
                string vS = f.Get(cyteren) ?? "";
                // A null base (first encounter) counts as all fields empty, so every filled value
                // is a change; a side whose base equals its current value counts as unchanged.
                string bO = (baseOutlook == null ? null : f.Get(baseOutlook)) ?? "";
                string bS = (baseCyteren == null ? null : f.Get(baseCyteren)) ?? "";

                // Change is measured against each side's own snapshot, so a value edited on one
                // side only wins even if the other side never saw the old value.
                bool oChanged = !Equal(vO, bO, f.IsPhone);
                bool sChanged = !Equal(vS, bS, f.IsPhone);

                string chosen;
                if (oChanged && !sChanged) chosen = vO;       // einseitige Aenderung gewinnt
                else if (sChanged && !oChanged) chosen = vS;
                else if (oChanged && sChanged)
                {
                    // beidseitig -> Konflikt
                    if (Equal(vO, vS, f.IsPhone)) chosen = vO; // zufaellig gleich
                    else
                    {
                        // Only a true two-sided disagreement is recorded; equal edits on both
                        // sides, as well as one-sided changes, produce no conflict entry.
                        chosen = outlookWins ? vO : vS;
                        conflicts.Add(new FieldConflict
                        {
                            CyterenId = cyteren.CyterenId,
                            ContactName = outlook.DisplayName,
                            Field = f.Label,
                            FieldKey = f.Key,
                            OutlookValue = vO,
                            CyterenValue = vS,
                            Winner = outlookWins ? "Outlook" : "Cyteren"
                        });
                    }
                }
                else
                {
                    // weder noch -> Wert ist gleich
                    chosen = vO;
                }

                // When neither side changed, vO is taken, so case or phone-format differences
                // between the two current values keep the Outlook spelling.
                f.Set(merged, chosen);
            }

            return (merged, conflicts);
        }

        /// <summary>
        /// Text fields compare ignoring case, so "Berlin" and "BERLIN" are treated as unchanged and
        /// no edit is detected.
        /// </summary>
        private static bool Equal(string a, string b, bool isPhone)
            => isPhone ? NormalizePhone(a) == NormalizePhone(b)
                       : string.Equals(a ?? "", b ?? "", System.StringComparison.OrdinalIgnoreCase);

        // Telefonnummern untereinander vergleichbar machen: nur Ziffern und '+',
        // +49/0049-Prefix -> 0, sonst fuehrendes '+' weg.
        private static string NormalizePhone(string phone)
        {
            if (string.IsNullOrEmpty(phone)) return "";
            string digits = new string(phone.Where(c => char.IsDigit(c) || c == '+').ToArray());
            // Example: "+49 (30) 123-45" and "0049 30 12345" both become "03012345"; other country
            // codes only lose the '+', so "+4312" and "4312" compare equal.
            if (digits.StartsWith("+49")) digits = "0" + digits.Substring(3);
            else if (digits.StartsWith("0049")) digits = "0" + digits.Substring(4);
            else if (digits.StartsWith("+")) digits = digits.Substring(1);
            return digits;
        }
    }
}

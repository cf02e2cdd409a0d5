using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelveLor.Models;

namespace SelveLor.Services;

/// <summary>
/// Zugriff auf Fonaria ueber deren eigene JSON-API (v1).
/// Anmeldung ueber /api/v1/auth/login.
/// </summary>
public class FonariaApiClient : IContactBackend
{
    /// <summary>
    /// Display name used in log lines and in the error thrown when the contact list cannot be
    /// loaded.
    /// </summary>
    public string SystemName => "Fonaria";

    public event Action<string>? OnDebug;

    /// <summary>
    /// The field list is also sent with every create and update payload under "verwaltet".
    /// </summary>
    public IReadOnlyList<string> VerwalteteFelder => UnifiedContact.VcardFelder;

    /// <summary>Rohes JSON je gelesener Kontakt-ID.</summary>
    private readonly Dictionary<string, JToken> _rohdaten = new();

    private readonly HttpClient _http;
    private readonly SystemConnection _connection;
    private readonly string _baseUrl;
    private string? _token;
    /// <summary>
    /// Address book id taken from the most recently parsed contact. Delete falls back to it for a
    /// contact whose raw data carries no book, because its signature carries no book.
    /// </summary>
    private string? _letztesBuch;

    public FonariaApiClient(SystemConnection connection)
    {
        _connection = connection;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        var scheme = connection.UseSsl ? "https" : "http";
        var standardport = (connection.UseSsl && connection.Port == 443) || (!connection.UseSsl && connection.Port == 80);
        var port = standardport ? "" : $":{connection.Port}";
        _baseUrl = $"{scheme}://{connection.Host}{port}/api/v1";
    }

    public async Task<bool> LoginAsync()
    {
        try
        {
            var body = JsonConvert.SerializeObject(new { username = _connection.LoginId, password = _connection.Password });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(_baseUrl + "/auth/login", content);
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                OnDebug?.Invoke($"Fonaria-Anmeldung fehlgeschlagen: {(int)response.StatusCode}\n{json}");
                return false;
            }

            // A success status without a non-empty access_token still counts as a failed login,
            // and no header is set.
            _token = JObject.Parse(json)["access_token"]?.ToString();
            if (string.IsNullOrEmpty(_token)) return false;

            // The bearer header is set on the shared client, so every later request carries it
            // until logout clears it.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            return true;
        }
        catch (Exception ex)
        {
            OnDebug?.Invoke("Fonaria-Anmeldung fehlgeschlagen: " + ex.Message);
            return false;
        }
    }

    public Task LogoutAsync()
    {
        // Logout only forgets the token locally. No request is sent to the server.
        _token = null;
        _http.DefaultRequestHeaders.Authorization = null;
        return Task.CompletedTask;
    }

    /// <summary>Die je Nutzer angelegten und die geteilten Adressbuecher; das Systembuch entfaellt.</summary>
    public async Task<List<RemoteAddressBook>> GetAddressBooksAsync()
    {
        var buecher = new List<RemoteAddressBook>();
        var response = await _http.GetAsync(_baseUrl + "/addressbooks");
        // On an error status an empty list is returned instead of throwing. An exception from the
        // request itself still propagates.
        if (!response.IsSuccessStatusCode)
        {
            OnDebug?.Invoke($"Adressbuecher nicht abrufbar: {(int)response.StatusCode}");
            return buecher;
        }

        var liste = JArray.Parse(await response.Content.ReadAsStringAsync());
        foreach (var item in liste)
        {
            // An entry without "kind" is treated as shared. Only entries marked "system" are
            // skipped.
            var art = item["kind"]?.ToString() ?? "shared";
            if (art == "system") continue;

            buecher.Add(new RemoteAddressBook
            {
                Type = art,
                TagId = item["id"]?.ToString() ?? "",
                Name = item["name"]?.ToString() ?? "",
                UserId = item["owner_id"]?.ToString() ?? ""
            });
        }
        return buecher;
    }

    public async Task<List<UnifiedContact>> GetContactsAsync(RemoteAddressBook book)
    {
        // Kontakte mit ihren typisierten Daten; auf 5000 begrenzt.
        var url = $"{_baseUrl}/addressbooks/{book.TagId}/contacts?full=1&limit=5000";

        // Die Kontaktliste ist die Grundlage des gesamten Abgleichs. Schlaegt der Abruf still
        // fehl, waere die Menge leer und der Abgleich loeschte alle importierten Kontakte und
        // weitere im Zielbuch. Darum kein stilles Einlenken: Wiederholungen, laut gescheiterte
        // Abrufe und ein FEHLER statt leerem Ergebnis.
        HttpResponseMessage? response = null;
        // Up to three attempts, waiting 250, 500 and 750 ms after each failure. A success breaks
        // out before the delay.
        for (int versuch = 0; versuch < 3; versuch++)
        {
            try
            {
                response = await _http.GetAsync(url);
                if (response.IsSuccessStatusCode) break;
            }
            catch (Exception ex)
            {
                OnDebug?.Invoke($"Kontaktabruf gescheitert (Versuch {versuch + 1}): {ex.Message}");
            }
            await Task.Delay(250 * (versuch + 1));
        }

        // This throws rather than returning empty. A failed last attempt leaves either a null or a
        // non-success response, and both end up here.
        if (response == null || !response.IsSuccessStatusCode)
            throw new Exception($"Die Kontakte aus {SystemName} konnten nicht geladen werden. " +
                "Synchronisation abgebrochen, um Dubletten und Loeschungen zu vermeiden.");

        var kontakte = new List<UnifiedContact>();
        // Each parsed item also refreshes the raw-data cache and the last-book id.
        foreach (var item in JArray.Parse(await response.Content.ReadAsStringAsync()))
            kontakte.Add(AusFonaria(item));

        OnDebug?.Invoke($"{kontakte.Count} Kontakte aus {SystemName}-Adressbuch {book.Name} geladen");
        return kontakte;
    }

    public async Task<UnifiedContact?> GetContactAsync(string contactId, RemoteAddressBook book)
    {
        try
        {
            var response = await _http.GetAsync($"{_baseUrl}/addressbooks/{book.TagId}/contacts/{contactId}");
            // Not-found, any other error status and any exception all give null. Callers cannot
            // tell "deleted" from "unreachable".
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync();
            return AusFonaria(JObject.Parse(json));
        }
        catch { return null; }
    }

    public async Task<UnifiedContact?> CreateContactAsync(UnifiedContact contact, RemoteAddressBook book)
    {
        // No existing raw data is passed, so a new contact gets only the work address and an empty
        // department.
        var payload = NachFonaria(contact);
        OnDebug?.Invoke("POST /addressbooks/" + book.TagId + "/contacts");

        var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
        var response = await _http.PostAsync(_baseUrl + "/addressbooks/" + book.TagId + "/contacts", content);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            OnDebug?.Invoke($"Anlegen fehlgeschlagen: {(int)response.StatusCode}\n{json}");
            return null;
        }
        // The server's response is parsed so that the returned contact carries the id the server
        // assigned.
        return AusFonaria(JObject.Parse(json));
    }

    public async Task<UnifiedContact?> UpdateContactAsync(string contactId, UnifiedContact contact, RemoteAddressBook book)
    {
        // Rohdaten-Sicherung greifen, falls der Kontakt in diesem Lauf noch nicht gelesen wurde.
        // Nur sie tragen die Felder, die nicht aus dem Kontakt selbst kommen, etwa weitere
        // Adressen und die Abteilung.
        if (!_rohdaten.TryGetValue(contactId, out var bekannt))
        {
            // The result is discarded. The call matters only because parsing stores the raw JSON
            // in _rohdaten. If the read fails, the update is not sent, since it would wipe the
            // extra addresses and the department on the server.
            await GetContactAsync(contactId, book);
            if (!_rohdaten.TryGetValue(contactId, out bekannt))
            {
                OnDebug?.Invoke($"Aendern von {contactId} abgebrochen: Kontakt nicht lesbar");
                return null;
            }
        }

        var payload = NachFonaria(contact, bekannt);
        var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
        var response = await _http.PutAsync($"{_baseUrl}/addressbooks/{book.TagId}/contacts/{contactId}", content);
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            OnDebug?.Invoke($"Aendern von {contactId} fehlgeschlagen: {(int)response.StatusCode}\n{json}");
            return null;
        }
        return AusFonaria(JObject.Parse(json));
    }

    public async Task<bool> DeleteContactAsync(string contactId)
    {
        // The request goes to the contact's own book as read; returns false until some contact
        // has been parsed, since the book comes only from the raw data or _letztesBuch.
        var buch = _rohdaten.TryGetValue(contactId, out var roh) ? roh["address_book_id"]?.ToString() ?? _letztesBuch : _letztesBuch;
        if (buch == null) return false;
        var response = await _http.DeleteAsync($"{_baseUrl}/addressbooks/{buch}/contacts/{contactId}");
        return response.IsSuccessStatusCode;
    }

    // ------------------------------------------------------------------
    // Fonaria -> Unified (typisierte Felder)
    // ------------------------------------------------------------------

    private UnifiedContact AusFonaria(JToken item)
    {
        // Keeps the previous value when the item has no address_book_id.
        _letztesBuch = item["address_book_id"]?.ToString() ?? _letztesBuch;

        var id = item["id"]?.ToString();
        // Items without an id are converted but not cached.
        if (!string.IsNullOrEmpty(id)) _rohdaten[id] = item;

        var c = new UnifiedContact
        {
            CyterenId = item["id"]?.ToString() ?? "",
            FirstName = item["first_name"]?.ToString() ?? "",
            LastName = item["last_name"]?.ToString() ?? "",
            Company = item["organization"]?.ToString() ?? "",
            JobTitle = item["title"]?.ToString() ?? "",
            Salutation = item["prefix"]?.ToString() ?? "",
            Notes = item["notes"]?.ToString() ?? "",
            Birthday = item["birthday"]?.ToString() ?? ""
        };

        // E-Mail-Adressen
        foreach (var e in Eintraege(item["emails"]))
        {
            // Only the first two addresses are kept, in array order. Their "kind" is ignored here.
            if (string.IsNullOrEmpty(c.Email)) c.Email = e.Item1;
            else if (string.IsNullOrEmpty(c.EmailSecondary)) c.EmailSecondary = e.Item1;
        }
        // Falls back to a flat "email" field when the array gives none.
        if (string.IsNullOrEmpty(c.Email)) c.Email = item["email"]?.ToString() ?? "";

        // Rufnummern großzügig der Art nach verteilen
        foreach (var n in Nummern(item["numbers"]))
        {
            // Only the first number of each kind is kept. Unknown kinds, and entries without a
            // kind, fill the work slot, so a second work-type number is dropped.
            switch (n.Item2)
            {
                case "mobil":
                    if (string.IsNullOrEmpty(c.PhoneMobile)) c.PhoneMobile = n.Item1;
                    break;
                case "home":
                    if (string.IsNullOrEmpty(c.PhoneHome)) c.PhoneHome = n.Item1;
                    break;
                case "fax":
                    if (string.IsNullOrEmpty(c.Fax)) c.Fax = n.Item1;
                    break;
                default:
                    if (string.IsNullOrEmpty(c.PhoneWork)) c.PhoneWork = n.Item1;
                    break;
            }
        }

        // Webseite
        var url = Eintraege(item["urls"]).FirstOrDefault();
        if (url != null) c.Website = url.Item1;

        // Adresse: Bevorzugt die als "work" markierte, sonst die erste.
        if (item["addresses"] is JArray adr && adr.Count > 0)
        {
            // Only one address maps to the flat fields. The others survive solely through the
            // raw-data cache on update.
            var an = adr.FirstOrDefault(a => a["art"]?.ToString() == "work") ?? adr[0];
            c.Street = an["strasse"]?.ToString() ?? "";
            c.City = an["ort"]?.ToString() ?? "";
            c.PostalCode = an["plz"]?.ToString() ?? "";
            c.State = an["region"]?.ToString() ?? "";
            c.Country = an["land"]?.ToString() ?? "";
        }

        return c;
    }

    private static List<Tuple<string, string>> Eintraege(JToken? liste)
    {
        var werte = new List<Tuple<string, string>>();
        // A missing or non-array value gives an empty list. Entries with an empty value are
        // skipped.
        if (liste is not JArray ja) return werte;
        foreach (var eintrag in ja)
        {
            var wert = eintrag["value"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(wert)) continue;
            var art = eintrag["kind"]?.ToString() ?? "";
            werte.Add(Tuple.Create(wert, art));
        }
        return werte;
    }

    private static List<Tuple<string, string>> Nummern(JToken? liste)
    {
        var werte = new List<Tuple<string, string>>();
        if (liste is not JArray ja) return werte;
        foreach (var eintrag in ja)
        {
            // Accepts either "number" or "value" as the key. NachFonaria writes "value".
            var wert = eintrag["number"]?.ToString() ?? eintrag["value"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(wert)) continue;
            // A missing kind defaults to "work", unlike Eintraege, where it defaults to "".
            var art = eintrag["kind"]?.ToString() ?? "work";
            werte.Add(Tuple.Create(wert, art));
        }
        return werte;
    }

    // ------------------------------------------------------------------
    // Unified -> Fonaria (typisierte Felder)
    // ------------------------------------------------------------------

    private JObject NachFonaria(UnifiedContact c, JToken? bekannt = null)
    {
        var numbers = new JArray();
        void Nummer(string? wert, string art)
        {
            // Blank and whitespace-only numbers are left out rather than sent as empty entries.
            if (!string.IsNullOrWhiteSpace(wert)) numbers.Add(new JObject { ["value"] = wert, ["kind"] = art });
        }
        Nummer(c.PhoneWork, "work");
        Nummer(c.PhoneMobile, "mobil");
        Nummer(c.PhoneHome, "home");
        Nummer(c.Fax, "fax");

        var emails = new JArray();
        if (!string.IsNullOrWhiteSpace(c.Email)) emails.Add(new JObject { ["value"] = c.Email, ["kind"] = "work" });
        // The secondary address is always sent as "home", whatever kind it had when read.
        if (!string.IsNullOrWhiteSpace(c.EmailSecondary)) emails.Add(new JObject { ["value"] = c.EmailSecondary, ["kind"] = "home" });

        var urls = new JArray();
        if (!string.IsNullOrWhiteSpace(c.Website)) urls.Add(new JObject { ["value"] = c.Website, ["kind"] = "work" });

        var addresses = new JArray();
        // The flat fields stand for the address AusFonaria took (the work one, else the first), so
        // it is sent back with its own kind and not kept a second time from the raw data.
        var alt = bekannt?["addresses"] as JArray;
        var flach = alt?.FirstOrDefault(a => a["art"]?.ToString() == "work") ?? alt?.FirstOrDefault();
        // The address is sent only if street, city or postal code is set. State or country
        // alone is dropped.
        if (!string.IsNullOrWhiteSpace(c.Street) || !string.IsNullOrWhiteSpace(c.City) || !string.IsNullOrWhiteSpace(c.PostalCode))
        {
            addresses.Add(new JObject
            {
                ["art"] = flach?["art"]?.ToString() ?? "work",
                ["strasse"] = c.Street ?? "",
                ["ort"] = c.City ?? "",
                ["plz"] = c.PostalCode ?? "",
                ["region"] = c.State ?? "",
                ["land"] = c.Country ?? ""
            });
        }

        // Die uebrigen Adressen aus dem Fonaria-Original nicht stillschweigend verwerfen.
        if (alt != null)
            foreach (var a in alt)
                if (a != flach) addresses.Add(a.DeepClone());

        return new JObject
        {
            ["verwaltet"] = new JArray(VerwalteteFelder),
            ["display_name"] = c.DisplayName,
            ["prefix"] = c.Salutation ?? "",
            ["first_name"] = c.FirstName ?? "",
            ["last_name"] = c.LastName ?? "",
            ["organization"] = c.Company ?? "",
            // Die Abteilung wird aus dem Fonaria-Original uebernommen.
            ["department"] = bekannt?["department"]?.ToString() ?? "",
            ["title"] = c.JobTitle ?? "",
            ["numbers"] = numbers,
            ["emails"] = emails,
            ["urls"] = urls,
            ["addresses"] = addresses,
            ["birthday"] = c.Birthday ?? "",
            ["notes"] = string.IsNullOrEmpty(c.Notes) ? null : c.Notes
        };
    }

    public void Dispose()
    {
        _http?.Dispose();
    }
}

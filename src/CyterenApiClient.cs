/*
 * Talks to a Cyteren server's REST API over HTTP to act as a contact backend: it logs in, lists
 * address books built from contact tags, pages through contacts, and creates, updates, reads and
 * deletes single contacts. One HttpClient is shared by every call. LoginAsync stores the returned
 * token as a default authToken header, so it has to run before the other requests carry
 * authorization. Contacts travel as JSON objects holding blocks of attributes; MapFromCyteren
 * flattens these into a UnifiedContact, and MapToCyteren with AttrArray builds them back. Loading
 * throws when a page or a contact detail cannot be fetched, so a partial list never reaches the
 * caller.
 */
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelveLor.Models;

namespace SelveLor.Services;

public class CyterenApiClient : IContactBackend
{
    private readonly HttpClient _http;
    private readonly SystemConnection _connection;
    private readonly string _baseUrl;
    /// <summary>
    /// Holds the token from the last successful LoginAsync; LogoutAsync uses it to decide whether a
    /// logout request is needed and then clears it.
    /// </summary>
    private string? _token;

    public string SystemName => "Cyteren";
    public IReadOnlyList<string> VerwalteteFelder => UnifiedContact.VcardFelder;

    public CyterenApiClient(SystemConnection connection)
    {
        _connection = connection;
        _http = new HttpClient();
        // Every request from this client carries this header, because it is set on the default
        // headers before any call is made.
        _http.DefaultRequestHeaders.Add("X-Version", "2");
        _http.Timeout = TimeSpan.FromSeconds(30);

        var protocol = connection.UseSsl ? "https" : "http";
        var portPart = (connection.UseSsl && connection.Port != 443) ||
                       (!connection.UseSsl && connection.Port != 80)
            ? $":{connection.Port}" : "";
        _baseUrl = $"{protocol}://{connection.Host}{portPart}/rest";
    }

    /// <summary>
    /// Returns the SHA-512 digest of the UTF-8 bytes as lowercase hex. The digest is 64 bytes, and
    /// two hex digits per byte make 128 characters, which matches the builder's capacity.
    /// </summary>
    private static string Sha512(string input)
    {
        using var sha = System.Security.Cryptography.SHA512.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = sha.ComputeHash(bytes);
        var sb = new StringBuilder(128);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Runs a two-step challenge login. A GET returns the login type and a nonce. The client then
    /// posts loginId plus ":" plus SHA512(loginId + nonce + SHA512(password)). Any HTTP failure,
    /// parse error or exception returns false instead of throwing.
    /// </summary>
    public async Task<bool> LoginAsync()
    {
        try
        {
            var preResp = await _http.GetAsync($"{_baseUrl}/login");
            if (!preResp.IsSuccessStatusCode) return false;

            var preJson = JObject.Parse(await preResp.Content.ReadAsStringAsync());
            var loginType = preJson["loginType"]?.ToString() ?? "Internal";
            var nonce = preJson["nonce"]?.ToString() ?? "";
            var passwordHash = Sha512(_connection.Password);
            var tokenHash = Sha512(_connection.LoginId + nonce + passwordHash);
            var token = _connection.LoginId + ":" + tokenHash;

            var loginContent = new StringContent(
                JsonConvert.SerializeObject(new { loginType, nonce, token }),
                Encoding.UTF8, "application/json");

            var loginResp = await _http.PostAsync($"{_baseUrl}/login", loginContent);
            if (!loginResp.IsSuccessStatusCode) return false;

            var loginJson = JObject.Parse(await loginResp.Content.ReadAsStringAsync());
            _token = loginJson["token"]?.ToString();
            if (!string.IsNullOrEmpty(_token))
            {
                // Removing the header before adding it lets a repeated login replace the old token
                // rather than add a second authToken value.
                _http.DefaultRequestHeaders.Remove("authToken");
                _http.DefaultRequestHeaders.Add("authToken", _token);
            }
            return !string.IsNullOrEmpty(_token);
        }
        catch (Exception) { return false; }
    }

    public async Task LogoutAsync()
    {
        if (string.IsNullOrEmpty(_token)) return;
        // Errors from the logout request are ignored, so the local token is cleared even if the
        // server cannot be reached.
        try { await _http.DeleteAsync($"{_baseUrl}/login"); } catch { }
        _token = null;
    }

    /// <summary>
    /// Returns the id of the logged-in user, or null on any failure. GetAddressBooksAsync uses this
    /// id to find the personal tag and to fill UserId.
    /// </summary>
    public async Task<string?> GetCurrentUserIdAsync()
    {
        try
        {
            var resp = await _http.GetAsync($"{_baseUrl}/users/me");
            if (!resp.IsSuccessStatusCode) return null;
            var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
            return json["id"]?.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds the book list in a fixed order: the central book first, then the personal book if a
    /// user id is known, then one book per remaining tag. If the tag request fails, allTags stays
    /// empty, and only the central book (with an empty TagId) and possibly the personal book are
    /// returned.
    /// </summary>
    public async Task<List<RemoteAddressBook>> GetAddressBooksAsync()
    {
        var books = new List<RemoteAddressBook>();

        // Scope-Tags laden
        JArray allTags = new JArray();
        try
        {
            var resp = await _http.GetAsync($"{_baseUrl}/contacts/tags");
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                allTags = JArray.Parse(body);
                OnDebug?.Invoke($"Gefundene Tags: {allTags.Count}");
                foreach (var t in allTags)
                    OnDebug?.Invoke($"  Tag: {t["name"]} (id: {t["id"]}, alias: {t["alias"]}, owner: {t["owner"]})");
            }
        }
        catch { }

        // Zentrales Adressbuch (Tag "folder/all")
        var allTag = allTags.FirstOrDefault(t =>
            t["name"]?.ToString() == "folder/all" ||
            (t["alias"]?.ToString()?.Contains("folder.all") ?? false));
        books.Add(new RemoteAddressBook
        {
            Name = "Zentrales Adressbuch",
            Type = "central",
            TagId = allTag?["id"]?.ToString() ?? ""
        });

        // Persoenliches Adressbuch (Tag "folder/private" mit eigenem owner)
        var userId = await GetCurrentUserIdAsync();
        if (!string.IsNullOrEmpty(userId))
        {
            // A private tag counts only when its owner equals the current user id, so private tags
            // belonging to other users are not taken as the personal book.
            var privateTag = allTags.FirstOrDefault(t =>
                (t["name"]?.ToString() == "folder/private" ||
                 (t["alias"]?.ToString()?.Contains("folder.private") ?? false)) &&
                t["owner"]?.ToString() == userId);
            books.Add(new RemoteAddressBook
            {
                Name = "Persoenliches Adressbuch",
                Type = "user",
                UserId = userId,
                TagId = privateTag?["id"]?.ToString() ?? ""
            });
        }

        // Zusaetzliche Bereichs-Tags
        foreach (var tag in allTags)
        {
            var tagName = tag["name"]?.ToString() ?? "";
            // These two skips compare only the tag name, not the alias used in the matches above.
            if (tagName == "folder/all") continue;
            if (tagName == "folder/private") continue;
            books.Add(new RemoteAddressBook
            {
                Name = tagName,
                Type = "tag",
                TagId = tag["id"]?.ToString() ?? ""
            });
        }

        return books;
    }

    /// <summary>
    /// Receives progress text, the full tag list, the first contact's detail JSON per call of
    /// GetContactsAsync, and the body of every create request, contact data included.
    /// </summary>
    public event Action<string>? OnDebug;

    /// <summary>
    /// Pages through the list 200 entries at a time and fetches the full detail of each listed id,
    /// because the contacts are mapped from the detail records. A central book adds no filter, a
    /// user book filters by userId, and a tag book filters by tag. For example, 450 contacts are
    /// read as pages 0, 1 and 2 with 200, 200 and 50 entries, and the short last page ends the
    /// loop. Exactly 400 contacts need a third request, which comes back empty and ends the loop.
    /// </summary>
    public async Task<List<UnifiedContact>> GetContactsAsync(RemoteAddressBook book)
    {
        var contacts = new List<UnifiedContact>();
        var page = 0;

        bool firstPage = true;
        while (true)
        {
            var query = $"page={page}&pagesize=200";
            if (book.Type == "user" && !string.IsNullOrEmpty(book.UserId))
                query += $"&userId={book.UserId}";
            if (book.Type == "tag" && !string.IsNullOrEmpty(book.TagId))
                query += $"&tags={book.TagId}";

            var resp = await _http.GetAsync($"{_baseUrl}/contacts?{query}");
            // Throwing here, instead of returning what was read so far, stops a sync from treating
            // unread contacts as missing.
            if (!resp.IsSuccessStatusCode)
                throw new Exception($"Cyteren-Kontaktliste konnte nicht vollstaendig geladen werden " +
                    $"(Seite {page}: HTTP {(int)resp.StatusCode}). Synchronisation abgebrochen, " +
                    $"um Dubletten zu vermeiden.");

            var json = JToken.Parse(await resp.Content.ReadAsStringAsync());
            JArray? items = json as JArray;
            // Accepts either a bare array or an object that wraps the list under items, contacts,
            // data or results. Any other shape ends paging with the contacts gathered so far.
            if (items == null)
            {
                var obj = json as JObject;
                if (obj == null) break;

                // Paginierte / verpackte Antwort erkennen: {items|contacts|data|results:[...], ...}
                items = (obj["items"] ?? obj["contacts"] ?? obj["data"] ?? obj["results"]) as JArray;
                if (items == null)
                {
                    // verpackter Einzelkontakt ohne Liste (dann wurde block-Objekt direkt geliefert)
                    if (obj["id"] != null && obj["blocks"] != null)
                        items = new JArray { obj };
                    else
                        break;
                }
            }
            if (items.Count == 0) break;

            OnDebug?.Invoke($"Seite {page}: {items.Count} Kontakte in Liste");

            // Einmal pro Adressbuch einen echten Detail-Datensatz loggen fuer Analyse (statt Listendatensatz)
            if (firstPage)
            {
                // On the first page, the first contact's detail is fetched once more for this
                // debug output, in addition to the batch fetch below.
                var firstId = items[0]?["id"]?.ToString();
                if (!string.IsNullOrEmpty(firstId))
                {
                    var firstDetail = await FetchDetailAsync(firstId);
                    if (firstDetail != null)
                        OnDebug?.Invoke("Cyteren Kontakt-Detail (1. Kontakt):\n" +
                                        firstDetail.ToString(Formatting.Indented));
                }
                firstPage = false;
            }

            var ids = items.Select(it => it["id"]?.ToString())
                           .Where(id => !string.IsNullOrEmpty(id)).ToList();
            // Details are fetched eight at a time, and each batch finishes before the next starts,
            // so 200 ids take 25 rounds. A throw from any fetch ends the whole method; a null from
            // a 404 is simply left out.
            for (var i = 0; i < ids.Count; i += 8)
            {
                var tasks = ids.Skip(i).Take(8).Select(async id =>
                {
                    var detail = await FetchDetailAsync(id!);
                    return detail == null ? null : MapFromCyteren(detail);
                }).ToList();
                var batch = await Task.WhenAll(tasks);
                contacts.AddRange(batch.Where(c => c != null)!);
            }

            if (items.Count < 200) break; // weniger als pagesize = letzte Seite
            page++;
        }

        return contacts;
    }

    /// <summary>Detail abrufen mit Retry/Backoff; gibt null zurueck bei 404, wirft nach erfolglosen Wiederholungen.</summary>
    private async Task<JObject?> FetchDetailAsync(string id)
    {
        // Statt nach Fehlversuchen still null zu liefern (= Kontakt verschluckt -> Dublette beim
        // naechsten Push), mehrfach versuchen bis klar ist ob der Kontakt wirklich weg ist.
        // Ein echter 404 beendet sofort.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                var resp = await _http.GetAsync($"{_baseUrl}/contacts/{id}");
                if (resp.IsSuccessStatusCode)
                    return JObject.Parse(await resp.Content.ReadAsStringAsync());
                // 404: Kontakt existiert wirklich nicht (mehr)
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return null;
            }
            catch
            {
                // Netzwerk / Timeout / JSON-Fehler -> erneut versuchen
            }

            // The wait grows after each failed attempt: 250, 500 and then 750 ms. A non-404 error
            // status falls through to this wait just like an exception does.
            await Task.Delay(250 * (attempt + 1));
        }
        // Endgueltiger Fehlschlag: NICHT still verschlucken. Einzelfehler brechen bewusst den ganzen Sync ab,
        // damit fehlende Kontakte nicht als "neu anzulegen" gewertet werden.
        throw new Exception($"Cyteren-Kontakt {id} konnte nach mehreren Versuchen nicht geladen " +
                            $"werden. Synchronisation abgebrochen, um Dubletten zu vermeiden.");
    }

    /// <summary>
    /// Sends the mapped contact with the book's tag, which replaces any tags in the payload, and
    /// the userId query for personal books. Returns the server's stored version mapped back, or
    /// null on an HTTP error. A success body that is not a JSON object makes the parse throw, and
    /// this method does not catch it.
    /// </summary>
    public async Task<UnifiedContact?> CreateContactAsync(UnifiedContact contact, RemoteAddressBook book)
    {
        var payload = MapToCyteren(contact);
        if (!string.IsNullOrEmpty(book.TagId))
            payload["tags"] = new JArray { new JObject { ["id"] = book.TagId } };

        var query = "";
        if (book.Type == "user" && !string.IsNullOrEmpty(book.UserId))
            query = $"?userId={book.UserId}";

        var payloadStr = payload.ToString();
        OnDebug?.Invoke($"POST /contacts{query} Body:\n{payloadStr}");

        var content = new StringContent(payloadStr, Encoding.UTF8, "application/json");
        var resp = await _http.PostAsync($"{_baseUrl}/contacts{query}", content);
        var respBody = await resp.Content.ReadAsStringAsync();

        if (!resp.IsSuccessStatusCode)
        {
            OnDebug?.Invoke($"POST /contacts fehlgeschlagen: {(int)resp.StatusCode} {resp.StatusCode}\n{respBody}");
            return null;
        }

        var json = JObject.Parse(respBody);
        return MapFromCyteren(json);
    }

    /// <summary>
    /// Uses the same payload and query rules as CreateContactAsync. It prefers the PUT response
    /// when that response holds blocks. Otherwise it reads the contact back, and if that read also
    /// fails, it returns the input contact unchanged.
    /// </summary>
    public async Task<UnifiedContact?> UpdateContactAsync(string contactId, UnifiedContact contact, RemoteAddressBook book)
    {
        var payload = MapToCyteren(contact);
        // The id from the argument overrides whatever CyterenId the contact carries.
        payload["id"] = contactId;
        if (!string.IsNullOrEmpty(book.TagId))
            payload["tags"] = new JArray { new JObject { ["id"] = book.TagId } };

        var query = "";
        if (book.Type == "user" && !string.IsNullOrEmpty(book.UserId))
            query = $"?userId={book.UserId}";

        var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
        var resp = await _http.PutAsync($"{_baseUrl}/contacts/{contactId}{query}", content);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            OnDebug?.Invoke($"PUT /contacts/{contactId} fehlgeschlagen: {(int)resp.StatusCode}\n{body}");
            return null;
        }

        // PUT antwortet bei der Cyteren nicht immer mit Body; dann separat abrufen
        try
        {
            var respText = await resp.Content.ReadAsStringAsync();
            if (!string.IsNullOrWhiteSpace(respText))
            {
                var respJson = JObject.Parse(respText);
                if (respJson["blocks"] != null)
                    return MapFromCyteren(respJson);
            }
        }
        catch { }

        // Fallback: frisch vom Server lesen
        return await GetContactAsync(contactId, book) ?? contact;
    }

    /// <summary>
    /// Any HTTP error or exception becomes null; the book argument plays no part in the request.
    /// </summary>
    public async Task<UnifiedContact?> GetContactAsync(string contactId, RemoteAddressBook? book = null)
    {
        try
        {
            var resp = await _http.GetAsync($"{_baseUrl}/contacts/{contactId}");
            if (!resp.IsSuccessStatusCode) return null;
            var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
            return MapFromCyteren(json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Only the status code is checked. Network exceptions propagate to the caller.
    /// </summary>
    public async Task<bool> DeleteContactAsync(string contactId)
    {
        var resp = await _http.DeleteAsync($"{_baseUrl}/contacts/{contactId}");
        return resp.IsSuccessStatusCode;
    }

    /// <summary>
    /// Flattens the attributes of all blocks into two case-insensitive lookups, one by name and one
    /// by displayKey. When keys repeat, later attributes overwrite earlier ones. Empty values are
    /// skipped, so they never hide a filled one.
    /// </summary>
    private UnifiedContact MapFromCyteren(JToken item)
    {
        var uc = new UnifiedContact();
        uc.CyterenId = item["id"]?.ToString() ?? "";

        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var byDisplayKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var blocks = item["blocks"] as JArray;
        if (blocks != null)
        {
            foreach (var block in blocks)
            {
                var attrs = block["attributes"] as JArray;
                if (attrs == null) continue;
                foreach (var attr in attrs)
                {
                    var name = attr["name"]?.ToString() ?? "";
                    var displayKey = attr["displayKey"]?.ToString() ?? "";
                    var value = attr["value"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(value)) continue;
                    if (!string.IsNullOrEmpty(name)) byName[name] = value;
                    // USER_DEFINED is left out because several fields share it, so those fields
                    // can only be found by name.
                    if (!string.IsNullOrEmpty(displayKey) && displayKey != "USER_DEFINED")
                        byDisplayKey[displayKey] = value;
                }
            }
        }

        // The name wins over the displayKey. For example, an attribute with no name, displayKey
        // "EMAIL" and value "a@b" still fills Email through the second lookup, and a field found
        // by neither key comes back as an empty string.
        string Get(string name, string? displayKey = null)
        {
            if (byName.TryGetValue(name, out var v)) return v;
            if (displayKey != null && byDisplayKey.TryGetValue(displayKey, out v)) return v;
            return "";
        }


        uc.FirstName = Get("firstname", "NAME");
        uc.LastName = Get("familyname", "SURNAME");
        uc.Company = Get("company", "COMPANY");
        uc.JobTitle = Get("jobtitle", "JOB_TITLE");
        uc.Email = Get("e-mail", "EMAIL");
        uc.PhoneWork = Get("phone", "PHONE_NUMBER");
        uc.PhoneMobile = Get("mobile", "MOBILE_PHONE_NUMBER");
        uc.PhoneHome = Get("homephone", "PRIVATE_PHONE_NUMBER");
        uc.Fax = Get("fax", "FAX_NUMBER");
        uc.Street = Get("street", "STREET");
        uc.City = Get("city", "CITY");
        uc.PostalCode = Get("postcode", "POSTAL_CODE");
        uc.State = Get("state", "STATE");
        uc.Country = Get("country", "COUNTRY");
        uc.Website = Get("url", "URL");
        uc.Notes = Get("comment", "NOTE");
        uc.Salutation = Get("salutation", "SALUTATION");
        uc.Title = Get("title", "TITLE");
        uc.Birthday = Get("birthday", "BIRTHDAY");
        return uc;
    }

    /// <summary>
    /// Always emits the same four blocks, contact, address, telephone and email, even when a block
    /// ends up with no attributes. Street, city, state, country and notes are tagged USER_DEFINED,
    /// so MapFromCyteren reads them back by name only.
    /// </summary>
    private JObject MapToCyteren(UnifiedContact contact)
    {
        var blocks = new JArray();

        var contactAttrs = AttrArray(
            ("NAME", "firstname", contact.FirstName),
            ("SURNAME", "familyname", contact.LastName),
            ("COMPANY", "company", contact.Company),
            ("JOB_TITLE", "jobtitle", contact.JobTitle),
            ("SALUTATION", "salutation", contact.Salutation),
            ("TITLE", "title", contact.Title),
            ("BIRTHDAY", "birthday", contact.Birthday));

        var addressAttrs = AttrArray(
            ("USER_DEFINED", "street", contact.Street),
            ("POSTAL_CODE", "postcode", contact.PostalCode),
            ("USER_DEFINED", "city", contact.City),
            ("USER_DEFINED", "state", contact.State),
            ("USER_DEFINED", "country", contact.Country));

        var telephoneAttrs = AttrArray(
            ("PHONE_NUMBER", "phone", contact.PhoneWork),
            ("PRIVATE_PHONE_NUMBER", "homephone", contact.PhoneHome),
            ("MOBILE_PHONE_NUMBER", "mobile", contact.PhoneMobile),
            ("FAX_NUMBER", "fax", contact.Fax));

        var emailAttrs = AttrArray(
            ("EMAIL", "e-mail", contact.Email),
            ("URL", "url", contact.Website),
            ("USER_DEFINED", "comment", contact.Notes));

        blocks.Add(new JObject
        {
            ["name"] = "contact",
            ["resourceKey"] = "de.vertico.cyteren.addressbook.block.label_contact",
            ["attributes"] = contactAttrs
        });
        blocks.Add(new JObject
        {
            ["name"] = "address",
            ["resourceKey"] = "de.vertico.cyteren.addressbook.block.label_address",
            ["attributes"] = addressAttrs
        });
        blocks.Add(new JObject
        {
            ["name"] = "telephone",
            ["resourceKey"] = "de.vertico.cyteren.addressbook.block.label_telephone",
            ["attributes"] = telephoneAttrs
        });
        blocks.Add(new JObject
        {
            ["name"] = "email",
            ["resourceKey"] = "de.vertico.cyteren.addressbook.block.label_email",
            ["attributes"] = emailAttrs
        });

        // For a new contact, a null CyterenId is sent as an empty id.
        return new JObject
        {
            ["id"] = contact.CyterenId ?? "",
            ["blocks"] = blocks
        };
    }

    /// <summary>
    /// Keeps the given order and drops every field whose value is null or empty. For example,
    /// ("NAME","firstname","Ann") and ("SURNAME","familyname","") produce a single attribute
    /// object.
    /// </summary>
    internal static JArray AttrArray(params (string displayKey, string name, string value)[] fields)
    {
        var arr = new JArray();
        foreach (var (displayKey, name, val) in fields)
        {
            if (string.IsNullOrEmpty(val)) continue;
            arr.Add(new JObject
            {
                ["displayKey"] = displayKey,
                ["name"] = name,
                ["value"] = val
            });
        }
        return arr;
    }

    /// <summary>
    /// Disposes the shared HttpClient, after which no further request on this instance can be made.
    /// </summary>
    public void Dispose()
    {
        _http?.Dispose();
    }
}

internal static class DictionaryExtensions
{
    /// <summary>
    /// Returns the stored value when the key is present and the given default otherwise; the
    /// dictionary is never changed.
    /// </summary>
    public static TValue GetValueOrDefault<TKey, TValue>(
        this Dictionary<TKey, TValue> dict, TKey key, TValue defaultValue) where TKey : notnull
    {
        return dict.TryGetValue(key, out var val) ? val : defaultValue;
    }
}

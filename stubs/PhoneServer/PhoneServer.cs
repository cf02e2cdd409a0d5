// Stand-in for the contact servers of the two phone systems SelveLor talks to: a Cyteren server's
// REST API under /rest and a Fonaria server's JSON API under /api/v1, both on one HttpListener
// port on 127.0.0.1. Users are given at start, contacts live in memory. Written from what
// CyterenApiClient and FonariaApiClient send and expect.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SelveLor.Stubs;

public class PhoneServer
{
    private class User
    {
        public string Id = "", Login = "", Password = "";
    }

    private readonly object _sync = new();
    private readonly HttpListener _listener = new();
    private readonly List<User> _users;
    private readonly JArray _tags = new();
    private readonly HashSet<string> _nonces = new();
    private readonly Dictionary<string, User> _sessions = new();
    /// <summary>Cyteren contacts by id: id, blocks, tags and the owning user (userId) if private.</summary>
    private readonly Dictionary<string, JObject> _cyterenContacts = new();
    /// <summary>Fonaria contacts by id, as sent, plus id and address_book_id.</summary>
    private readonly Dictionary<string, JObject> _fonariaContacts = new();
    private readonly JArray _books = new();
    private int _nextId = 100;

    public int Port { get; }

    public PhoneServer(int port, IEnumerable<(string Login, string Password)> users, IEnumerable<string> tags)
    {
        Port = port;
        _users = users.Select((u, i) => new User { Id = (i + 1).ToString(), Login = u.Login, Password = u.Password }).ToList();
        _tags.Add(new JObject { ["id"] = "1", ["name"] = "folder/all", ["alias"] = "folder.all" });
        foreach (var u in _users)
        {
            _tags.Add(new JObject { ["id"] = "p" + u.Id, ["name"] = "folder/private", ["alias"] = "folder.private", ["owner"] = u.Id });
            _books.Add(new JObject { ["id"] = "u" + u.Id, ["name"] = "Kontakte " + u.Login, ["kind"] = "user", ["owner_id"] = u.Id });
        }
        foreach (var t in tags) _tags.Add(new JObject { ["id"] = "t" + _tags.Count, ["name"] = t });
        _books.Add(new JObject { ["id"] = "shared", ["name"] = "Gemeinsames Adressbuch", ["kind"] = "shared" });
        _books.Add(new JObject { ["id"] = "system", ["name"] = "Systembuch", ["kind"] = "system" });
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    public void Stop() => _listener.Close();

    private void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        int status;
        JToken? body;
        try
        {
            var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var json = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
            var path = request.Url!.AbsolutePath.TrimEnd('/').Split('/').Skip(1).ToArray();
            lock (_sync)
            {
                (status, body) = path.FirstOrDefault() switch
                {
                    "rest" => Cyteren(request, path.Skip(1).ToArray(), json as JObject),
                    "api" when path.ElementAtOrDefault(1) == "v1" => Fonaria(request, path.Skip(2).ToArray(), json as JObject),
                    _ => (404, null)
                };
            }
        }
        catch (Exception ex)
        {
            (status, body) = (500, new JObject { ["error"] = ex.Message });
        }
        context.Response.StatusCode = status;
        if (body != null)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        context.Response.Close();
    }

    private string NewId() => (_nextId++).ToString();

    private static string Sha512(string input)
    {
        using var sha = SHA512.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
    }

    // ---------------------------------------------------------------- Cyteren (/rest)

    private (int, JToken?) Cyteren(HttpListenerRequest request, string[] path, JObject? json)
    {
        var method = request.HttpMethod;
        var query = request.QueryString;
        if (path.SequenceEqual(new[] { "login" }) && method == "GET")
        {
            var nonce = Guid.NewGuid().ToString("N");
            _nonces.Add(nonce);
            return (200, new JObject { ["loginType"] = "Internal", ["nonce"] = nonce });
        }
        if (path.SequenceEqual(new[] { "login" }) && method == "POST")
        {
            var nonce = json?["nonce"]?.ToString() ?? "";
            var token = json?["token"]?.ToString() ?? "";
            var user = _users.FirstOrDefault(u => token == u.Login + ":" + Sha512(u.Login + nonce + Sha512(u.Password)));
            if (!_nonces.Remove(nonce) || user == null) return (401, new JObject { ["error"] = "login failed" });
            var session = Guid.NewGuid().ToString("N");
            _sessions[session] = user;
            return (200, new JObject { ["token"] = session });
        }

        var authToken = request.Headers["authToken"] ?? "";
        if (!_sessions.TryGetValue(authToken, out var me)) return (401, null);

        switch (method, path.Length, path.ElementAtOrDefault(0), path.ElementAtOrDefault(1))
        {
            case ("DELETE", 1, "login", _):
                _sessions.Remove(authToken);
                return (204, null);
            case ("GET", 2, "users", "me"):
                return (200, new JObject { ["id"] = me.Id, ["login"] = me.Login });
            case ("GET", 2, "contacts", "tags"):
                return (200, _tags);
            case ("GET", 1, "contacts", _):
            {
                int page = int.Parse(query["page"] ?? "0"), size = int.Parse(query["pagesize"] ?? "200");
                var userId = query["userId"];
                var tag = query["tags"];
                var list = _cyterenContacts.Values
                    .Where(c => userId == null || c["userId"]?.ToString() == userId)
                    .Where(c => tag == null || c["tags"]!.Any(t => t["id"]?.ToString() == tag))
                    .Skip(page * size).Take(size)
                    .Select(c => new JObject { ["id"] = c["id"] });
                return (200, new JArray(list));
            }
            case ("GET", 2, "contacts", var id):
                return _cyterenContacts.TryGetValue(id!, out var found) ? (200, found) : (404, null);
            case ("POST", 1, "contacts", _):
            {
                var contact = new JObject { ["id"] = NewId(), ["blocks"] = json?["blocks"] ?? new JArray(), ["tags"] = json?["tags"] ?? new JArray() };
                if (query["userId"] != null) contact["userId"] = query["userId"];
                _cyterenContacts[contact["id"]!.ToString()] = contact;
                return (201, contact);
            }
            case ("PUT", 2, "contacts", var id):
            {
                if (!_cyterenContacts.TryGetValue(id!, out var contact)) return (404, null);
                contact["blocks"] = json?["blocks"] ?? new JArray();
                if (json?["tags"] != null) contact["tags"] = json["tags"];
                return (200, contact);
            }
            case ("DELETE", 2, "contacts", var id):
                return _cyterenContacts.Remove(id!) ? (204, null) : (404, null);
        }
        return (404, null);
    }

    // ---------------------------------------------------------------- Fonaria (/api/v1)

    private (int, JToken?) Fonaria(HttpListenerRequest request, string[] path, JObject? json)
    {
        var method = request.HttpMethod;
        if (path.SequenceEqual(new[] { "auth", "login" }) && method == "POST")
        {
            var user = _users.FirstOrDefault(u => u.Login == json?["username"]?.ToString() && u.Password == json?["password"]?.ToString());
            if (user == null) return (401, new JObject { ["error"] = "invalid credentials" });
            var session = Guid.NewGuid().ToString("N");
            _sessions[session] = user;
            return (200, new JObject { ["access_token"] = session, ["token_type"] = "bearer" });
        }

        var auth = request.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !_sessions.ContainsKey(auth.Substring(7))) return (401, null);
        if (path.FirstOrDefault() != "addressbooks") return (404, null);
        if (path.Length == 1 && method == "GET") return (200, _books);

        var book = path.ElementAtOrDefault(1);
        if (!_books.Any(b => b["id"]?.ToString() == book) || path.ElementAtOrDefault(2) != "contacts") return (404, null);
        var inBook = _fonariaContacts.Values.Where(c => c["address_book_id"]?.ToString() == book);

        if (path.Length == 3)
        {
            if (method == "GET")
                return (200, new JArray(inBook.Take(int.Parse(request.QueryString["limit"] ?? "5000"))));
            if (method == "POST")
            {
                var contact = (JObject)(json ?? new JObject()).DeepClone();
                contact["id"] = NewId();
                contact["address_book_id"] = book;
                _fonariaContacts[contact["id"]!.ToString()] = contact;
                return (201, contact);
            }
        }
        else if (path.Length == 4 && inBook.FirstOrDefault(c => c["id"]?.ToString() == path[3]) is { } existing)
        {
            switch (method)
            {
                case "GET":
                    return (200, existing);
                case "PUT":
                    var contact = (JObject)(json ?? new JObject()).DeepClone();
                    contact["id"] = path[3];
                    contact["address_book_id"] = book;
                    _fonariaContacts[path[3]] = contact;
                    return (200, contact);
                case "DELETE":
                    _fonariaContacts.Remove(path[3]);
                    return (204, null);
            }
        }
        return (404, null);
    }

    /// <summary>PhoneServer.exe --port N --user login:password [--user ...] [--tag NAME ...]</summary>
    public static void Main(string[] args)
    {
        int port = 8080;
        var users = new List<(string, string)>();
        var tags = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--user":
                    var parts = args[i + 1].Split(new[] { ':' }, 2);
                    users.Add((parts[0], parts.ElementAtOrDefault(1) ?? ""));
                    break;
                case "--tag": tags.Add(args[i + 1]); break;
            }
        }
        new PhoneServer(port, users, tags).Start();
        Console.WriteLine($"Telefonanlagen-Ersatz auf http://127.0.0.1:{port}/ (Cyteren: /rest, Fonaria: /api/v1), Benutzer: {string.Join(", ", users.Select(u => u.Item1))}");
        Thread.Sleep(Timeout.Infinite);
    }
}

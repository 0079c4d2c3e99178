/*
 * Runs the site under test by running start.sh under bash with fixed ports and a fresh temporary
 * run folder, waiting until its output reports it is running, and on dispose killing it and
 * deleting that folder. Tests reach the site through Browser, which keeps a cookie container and
 * replays Web Forms postbacks by scraping the current page's HTML with regular expressions. They
 * reach the site's SQLite database and mail pickup folder directly through the fixture. Post,
 * Click, ClickImage and Event all act on whatever page Get or the previous post last loaded.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrineFen.Tests;

/// <summary>
/// Starts the whole site through the start command, on its own ports with a fresh database, and stops it after.
/// </summary>
public sealed class SiteFixture : IDisposable
{
    public const int Port = 18080;
    /// <summary>
    /// A unique folder per fixture, passed to the script as BRINEFEN_RUN; Rows and Mail read
    /// brinefen.db and mail beneath it, and Dispose deletes it recursively.
    /// </summary>
    public string Run { get; } = Path.Combine(Path.GetTempPath(), "brinefen-test-" + Guid.NewGuid().ToString("N"));
    readonly Process start;
    /// <summary>
    /// Holds stderr and the stdout lines seen before the running line, used only in the start
    /// failure message; locked because stderr arrives on another thread.
    /// </summary>
    readonly System.Text.StringBuilder output = new();

    public SiteFixture()
    {
        string top = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(top, "start.sh"))) top = Path.GetDirectoryName(top);
        var psi = new ProcessStartInfo("bash", Path.Combine(top, "start.sh")) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["BRINEFEN_PORT"] = Port.ToString();
        psi.Environment["BRINEFEN_SQL_PORT"] = "14331";
        psi.Environment["BRINEFEN_FCGI_PORT"] = "19001";
        psi.Environment["BRINEFEN_DISPLAY"] = "98";
        psi.Environment["BRINEFEN_RUN"] = Run;
        start = Process.Start(psi);
        start.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        // Stderr is drained asynchronously so a full stderr pipe cannot stall the script while
        // this loop waits on stdout.
        start.BeginErrorReadLine();
        string line;
        while ((line = start.StandardOutput.ReadLine()) != null)
        {
            // The first stdout line containing "is running" ends the constructor; the fixture is
            // then ready.
            if (line.Contains("is running")) return;
            lock (output) output.AppendLine(line);
        }
        // Reached when stdout closes before that line appears.
        throw new InvalidOperationException("The site did not start:\n" + output);
    }

    public void Dispose()
    {
        // Sends SIGTERM to the bash process, then waits up to 30 seconds for it to exit before the
        // run folder is removed.
        Process.Start("kill", "-TERM " + start.Id).WaitForExit();
        start.WaitForExit(30000);
        Directory.Delete(Run, true);
    }

    /// <summary>
    /// Returns the browser wherever the login click led, so callers check Url to tell success from
    /// failure.
    /// </summary>
    public Browser Login(string user = "admin", string password = "admin")
    {
        var b = new Browser(Port);
        b.Get("Login.aspx");
        b.Click("btnLogin", new() { ["txtUser"] = user, ["txtPassword"] = password });
        return b;
    }

    /// <summary>A new user (not an administrator unless the role says so); its row id.</summary>
    public string AddUser(string userId, string role = "staff", string custodian = null)
    {
        // The row id is the first 16 hex digits of a new GUID; every added user gets the password
        // 'pw'.
        string id = Guid.NewGuid().ToString("N").Substring(0, 16);
        Exec("insert into sy_usr (af_row_id, user_id, password, role_id, theme, custodian) values (@p0, @p1, 'pw', @p2, 'Default', @p3)", id, userId, role, custodian);
        return id;
    }

    public List<object[]> Rows(string sql, params object[] args)
    {
        // Opens a new connection per call, with a 30-second default command timeout.
        using var con = new SqliteConnection("Data Source=" + Path.Combine(Run, "brinefen.db") + ";Default Timeout=30");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        // Arguments bind by position as @p0, @p1 and so on; null binds as DBNull, that is SQL
        // NULL.
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (r.Read())
        {
            var row = new object[r.FieldCount];
            r.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Runs the statement through Rows and discards any rows.
    /// </summary>
    public void Exec(string sql, params object[] args) => Rows(sql, args);

    /// <summary>The sent mail (.eml in the pickup folder) whose text holds the marker; null when there is none.</summary>
    public string Mail(string marker) =>
        Directory.GetFiles(Path.Combine(Run, "mail")).Select(File.ReadAllText).FirstOrDefault(m => m.Contains(marker));
}

/// <summary>
/// Every test class marked [Collection("site")] shares one SiteFixture, so the site starts once for
/// all of them.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }

/// <summary>
/// Web Forms postbacks as a browser makes them: posts back the page's fields (hidden, text, selects, files) and keeps
/// the session cookie. Fields are named by their control id.
/// </summary>
public class Browser
{
    readonly HttpClient http;
    readonly CookieContainer cookies = new();
    /// <summary>
    /// Html and Url change only on text/html responses; other responses update just Response and
    /// Body.
    /// </summary>
    public string Html { get; private set; }
    public Uri Url { get; private set; }
    public HttpResponseMessage Response { get; private set; }
    public byte[] Body { get; private set; }

    public Browser(int port)
    {
        // Relative paths such as "Login.aspx" resolve against the site root, and redirects are
        // followed, so Url ends up as the final page.
        http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri("http://127.0.0.1:" + port + "/") };
    }

    public string Get(string path) => Load(http.GetAsync(path).Result);

    /// <summary>Drops the session cookie, as when the session has expired; the login cookie stays.</summary>
    public void EndSession()
    {
        // An expired cookie is no longer sent, so the next request starts without a session.
        foreach (Cookie c in cookies.GetAllCookies().Where(c => c.Name == "ASP.NET_SessionId")) c.Expired = true;
    }

    string Load(HttpResponseMessage response)
    {
        Response = response;
        Body = response.Content.ReadAsByteArrayAsync().Result;
        // Any non-success status fails the test, showing the status and body.
        Assert.True(response.IsSuccessStatusCode, response.StatusCode + ": " + System.Text.Encoding.UTF8.GetString(Body));
        if (response.Content.Headers.ContentType?.MediaType == "text/html")
        {
            // After redirects this is the final request URI, which Post later posts back to.
            Url = response.RequestMessage.RequestUri;
            Html = System.Text.Encoding.UTF8.GetString(Body);
        }
        return Html;
    }

    static string Attr(string tag, string name)
    {
        // Matches only double-quoted attributes preceded by whitespace and decodes the first
        // match; for value="a&amp;b" it returns "a&b", and null when absent.
        var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
    }

    /// <summary>The tag of the element with this id.</summary>
    public string Tag(string id) => Regex.Match(Html, "<[a-z]+" + Attrs + "?\\sid=\"" + id + "\"" + Attrs + ">").Value;

    /// <summary>A tag's attributes, whose quoted values may hold '>'.</summary>
    const string Attrs = "(?:[^>\"]|\"[^\"]*\")*";

    /// <summary>The inner HTML of the element with this id (a label).</summary>
    public string Text(string id) => Regex.Match(Html, "\\sid=\"" + id + "\"[^>]*>(.*?)</span>", RegexOptions.Singleline).Groups[1].Value;

    /// <summary>
    /// Falls back to the id when no tag or name attribute is found, so a key that is already a
    /// field name passes through unchanged.
    /// </summary>
    public string Name(string id) => Attr(Tag(id), "name") ?? id;

    public string Value(string id)
    {
        string tag = Tag(id);
        // A textarea's value is its decoded content, without the one line break that may follow
        // the opening tag.
        if (tag.StartsWith("<textarea")) return WebUtility.HtmlDecode(Regex.Match(Html, Regex.Escape(tag) + "\\r?\\n?(.*?)</textarea>", RegexOptions.Singleline).Groups[1].Value);
        // Selected option values are joined with '|'; none selected gives "".
        if (tag.StartsWith("<select")) return string.Join("|", Options(id).Where(o => o.Selected).Select(o => o.Value));
        return Attr(tag, "value");
    }

    public List<(string Value, string Text, bool Selected)> Options(string id) =>
        Regex.Matches(Regex.Match(Html, "id=\"" + id + "\"[^<]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value, "<option([^>]*)>([^<]*)</option>")
            .Select(m => (Attr(m.Groups[1].Value, "value"), WebUtility.HtmlDecode(m.Groups[2].Value), m.Groups[1].Value.Contains("selected"))).ToList();

    /// <summary>Posts the form back with the values given (by control id or name), a file for every file input.</summary>
    public string Post(Dictionary<string, object> values, (string Name, byte[] Bytes)? file = null)
    {
        // Starts from what a browser sends: every named, enabled input, select and textarea,
        // leaving out submit and image buttons (added only when clicked) and file inputs (added
        // below).
        var fields = new List<(string, string)>();
        foreach (Match m in Regex.Matches(Html, "<(input|select|textarea)\\b" + Attrs + ">"))
        {
            string tag = m.Value, name = Attr(tag, "name"), type = Attr(tag, "type") ?? "text";
            if (name == null || type == "submit" || type == "image" || type == "file" || tag.Contains("disabled=")) continue;
            // A select contributes one field per selected option, so it contributes nothing when
            // none is selected.
            if (tag.StartsWith("<select")) fields.AddRange(Options(Attr(tag, "id")).Where(o => o.Selected).Select(o => (name, o.Value)));
            else fields.Add((name, tag.StartsWith("<textarea") ? Value(Attr(tag, "id")) : Attr(tag, "value") ?? ""));
        }
        var form = new MultipartFormDataContent();
        foreach (var (id, value) in values)
        {
            string name = Name(id);
            // A given value replaces every field of that name, and a string[] adds one field per
            // element, as for a multi-select.
            fields.RemoveAll(f => f.Item1 == name);
            foreach (string v in value as string[] ?? new[] { (string)value }) fields.Add((name, v));
        }
        foreach (var (name, value) in fields)
        {
            var part = new StringContent(value);
            // Removing the content type makes these parts plain form fields without a Content-Type
            // header.
            part.Headers.ContentType = null;
            form.Add(part, name);
        }
        // Every file input gets a part carrying the same file, or empty bytes and an empty file
        // name when none is given.
        foreach (Match m in Regex.Matches(Html, "<input" + Attrs + "?type=\"file\"" + Attrs + ">"))
        {
            var part = new ByteArrayContent(file?.Bytes ?? new byte[0]);
            part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"" + Attr(m.Value, "name") + "\"", FileName = "\"" + (file?.Name ?? "") + "\"" };
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(part);
        }
        return Load(http.PostAsync(Url, form).Result);
    }

    public string Click(string id, Dictionary<string, object> values = null, (string, byte[])? file = null)
    {
        values ??= new();
        // Adds the pressed button's name and value, as a browser sends for the submit button used,
        // overriding any value passed for it.
        values[Name(id)] = Attr(Tag(id), "value");
        return Post(values, file);
    }

    public string ClickImage(string id, Dictionary<string, object> values = null)
    {
        values ??= new();
        // An image button sends click coordinates as name.x and name.y instead of a value.
        values[Name(id) + ".x"] = "1";
        values[Name(id) + ".y"] = "1";
        return Post(values);
    }

    /// <summary>A __doPostBack of the control (a link, a menu item, an AutoPostBack list).</summary>
    public string Event(string target, string argument = "", Dictionary<string, object> values = null)
    {
        values ??= new();
        // Takes the first __doPostBack argument from the tag, whose quotes appear HTML-encoded as
        // &#39;.
        string link = Regex.Match(Tag(target), "__doPostBack\\(&#39;(.*?)&#39;").Groups[1].Value;
        // A target holding '$' is already a UniqueID; otherwise the tag's postback target is used,
        // then its name.
        values["__EVENTTARGET"] = target.Contains('$') ? target : link != "" ? link : Name(target);
        values["__EVENTARGUMENT"] = argument;
        return Post(values);
    }
}

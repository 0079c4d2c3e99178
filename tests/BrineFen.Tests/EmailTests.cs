/*
 * Tests the e-mail compose page (Default2.aspx) and its recipient lookup (Lookup.aspx) through the
 * shared site fixture. The fixture adds users, runs SQL, logs in and returns captured outgoing
 * mail by subject. Each test posts form fields by control id. It then checks the rendered HTML,
 * the mail text, or the rows written to sy_emails, sy_notes and sy_documents. Values made with
 * Unique() keep tests that share one database from matching each other's users, rows or mails.
 */
using Xunit;

namespace BrineFen.Tests;

/// <summary>
/// Being in the "site" collection makes xUnit run these tests one at a time with the other classes
/// in that collection, and pass them its SiteFixture.
/// </summary>
[Collection("site")]
public class EmailTests(SiteFixture site)
{
    /// <summary>
    /// Takes the first ten hex digits of a new GUID, e.g. "3f2a9c0d1e". The SQL and site.Mail look
    /// things up by value, so every name, id and subject built from this must be new.
    /// </summary>
    static string Unique() => Guid.NewGuid().ToString("N").Substring(0, 10);

    [Fact]
    public void Menu_page_takes_from_signature_and_bcc_from_the_users_settings()
    {
        // AddUser returns the new user's row id. The settings row below uses it as owner_id, and
        // the user then logs in with "pw".
        string user = "u" + Unique(), rowId = site.AddUser(user);
        var b = site.Login(user, "pw");
        // With no settings row, From falls back to the default sender, and neither the BCC link
        // nor the lookup icon is rendered.
        Assert.Equal("BrineFen<noreply@brinefen.example>", b.Value("txtFrom"));
        Assert.DoesNotContain("id=\"lnkBCC\"", b.Html);
        Assert.DoesNotContain("id=\"imgsearch\"", b.Html);

        // The page is reloaded after the insert, so settings are read per request. enable_bcc = 1
        // brings up the BCC link and fills BCC with the user's own address.
        site.Exec("insert into sy_my_email_settings (owner_id, email, display_name, enable_bcc, email_signature, modified_at) values (@p0, 'me@example.org', 'Me', 1, 'Regards, Me', '2026-01-01')", rowId);
        b.Get("Default2.aspx");
        Assert.Equal("Me<me@example.org>", b.Value("txtFrom"));
        // The Replace chain turns any mix of line endings into CRLF before comparing. The expected
        // body is three empty lines followed by the signature.
        Assert.Equal("\r\n\r\n\r\nRegards, Me", b.Value("txtBody").Replace("\r\n", "\n").Replace("\n", "\r\n"));
        Assert.Contains("id=\"lnkBCC\"", b.Html);
        Assert.Equal("me@example.org", b.Value("txtBCC"));
    }

    [Fact]
    public void Record_page_fills_to_and_related_to_and_the_lookup_lists_the_records()
    {
        var b = site.Login();
        // pgs_id picks the page set and PK the record. The name is prefilled into the visible To
        // box and the address into hidden hfTo.
        b.Get("Default2.aspx?pgs_id=ps_contacts&PK=9000000000000001&CnID=email");
        Assert.Equal("Ada Lovelace", b.Value("txtTo"));
        Assert.Equal("ada@example.org", b.Value("hfTo"));
        Assert.Equal("Contacts : Ada Lovelace", b.Value("txtRelatedTo"));
        // Tag returns markup with entities encoded, so it is decoded before matching. The
        // OpenLookup arguments are the hidden and visible ids, CnID, PK and pgs_id.
        Assert.Contains("OpenLookup('hfTo','txtTo','email','9000000000000001','ps_contacts')", System.Net.WebUtility.HtmlDecode(b.Tag("imgsearch")));
        b.Get("Lookup.aspx?pgs_id=ps_contacts&CnID=email&hf=hfTo&txt=txtTo");
        // The lookup lists records as pick(address, name) calls.
        Assert.Contains("pick('alan@example.org','Alan Turing')", b.Html);

        // A detail object: its first field holds the master's row, whose name is shown.
        site.Exec(@"create table if not exists calls (af_row_id nvarchar, contact nvarchar, email nvarchar, owner_id nvarchar);
            insert into calls values ('ca00000000000001', '9000000000000002', 'alan.calls@example.org', 'a0000000000000a1');
            insert into sy_obj values ('c000000000000009', 'calls', 'Calls', 'calls', 0, 'a0000000000000a1');
            insert into sy_pgs values ('b000000000000009', 'ps_calls', null);
            insert into sy_pg values ('e000000000000009', 'pg_calls', 'calls', 'calls');
            insert into sy_pgs_mem values ('b000000000000009', 'pg_calls', 'calls');
            insert into sy_pg_ctr values ('d000000000000091', 'e000000000000009', 'contact', 'Contact', 1, 1, 'DD', '');
            insert into sy_obj_mas_Detail values ('c000000000000009', 'contacts', 'name');");
        // The name comes from the master contact referenced by the calls row. The address comes
        // from the calls row's own email column.
        b.Get("Default2.aspx?pgs_id=ps_calls&PK=ca00000000000001&CnID=email");
        Assert.Equal("Alan Turing", b.Value("txtTo"));
        Assert.Equal("alan.calls@example.org", b.Value("hfTo"));
        Assert.Equal("Calls : Alan Turing", b.Value("txtRelatedTo"));
        b.Get("Lookup.aspx?pgs_id=ps_calls&CnID=email&hf=hfTo&txt=txtTo");
        Assert.Contains("pick('alan.calls@example.org','Alan Turing')", b.Html);
    }

    [Fact]
    public void Lookup_shows_a_user_only_their_own_records_and_those_of_their_custodians()
    {
        // The second user is created with the first as custodian. The first user should then see
        // both users' contacts in the lookup, but not a contact owned by neither.
        string user = "u" + Unique(), rowId = site.AddUser(user), other = site.AddUser("o" + Unique(), custodian: rowId);
        site.Exec("insert into contacts (af_row_id, name, email, owner_id) values (@p0, 'Mine', 'mine@example.org', @p1), (@p2, 'Kept', 'kept@example.org', @p3)", Unique(), rowId, Unique(), other);
        var b = site.Login(user, "pw");
        b.Get("Lookup.aspx?pgs_id=ps_contacts&CnID=email&hf=hfTo&txt=txtTo");
        Assert.Contains("'Mine'", b.Html);
        Assert.Contains("'Kept'", b.Html);
        Assert.DoesNotContain("Ada Lovelace", b.Html);
    }

    [Fact]
    public void Send_from_the_menu_writes_the_mail_with_cc_bcc_and_attachment()
    {
        string subject = "Menu " + Unique();
        var b = site.Login();
        // Posts as the named button with these fields plus one uploaded file given as (name,
        // bytes). hfshowBCC = "1" marks BCC as shown; without it the typed BCC is not sent, as the
        // next send proves.
        b.Click("btnSend", new() { ["txtTo"] = "to@example.org", ["txtCC"] = "cc@example.org", ["txtBCC"] = "bcc@example.org", ["hfshowBCC"] = "1", ["txtSubject"] = subject, ["txtBody"] = "Hello" },
            ("note.txt", "attached text"u8.ToArray()));
        Assert.Contains("Mail sent Successfully", b.Text("lblmessage"));
        // site.Mail returns the raw text of the mail with this subject, or null when none was
        // sent.
        string mail = site.Mail(subject);
        Assert.Contains("From: \"BrineFen\" <noreply@brinefen.example>", mail);
        Assert.Contains("To: to@example.org", mail);
        Assert.Contains("Cc: cc@example.org", mail);
        Assert.Contains("bcc@example.org", mail);
        Assert.Contains("note.txt", mail);
        // The attachment body is matched by its Base64 text, the form it takes in the raw mail.
        Assert.Contains(Convert.ToBase64String("attached text"u8.ToArray()), mail);

        string hidden = "Hidden " + Unique();
        b.Get("Default2.aspx");
        b.Click("btnSendTop", new() { ["txtTo"] = "to@example.org", ["txtBCC"] = "bcc@example.org", ["txtSubject"] = hidden });
        Assert.DoesNotContain("bcc@example.org", site.Mail(hidden));

        string failing = "Failing " + Unique();
        // An unparseable To address puts an error in the label, and no mail is captured.
        b.Click("btnSend", new() { ["txtTo"] = "not an address", ["txtSubject"] = failing });
        Assert.Contains("mbErrorMessage", b.Text("lblmessage"));
        Assert.DoesNotContain("Mail sent Successfully", b.Text("lblmessage"));
        Assert.Null(site.Mail(failing));

        string empty = "Empty " + Unique();
        // All three recipient fields empty gives the recipient error, and nothing is sent.
        b.Click("btnSend", new() { ["txtTo"] = "", ["txtCC"] = "", ["txtBCC"] = "", ["txtSubject"] = empty });
        Assert.Contains("Error: A recipient must be specified.", b.Text("lblmessage"));
        Assert.Null(site.Mail(empty));
    }

    [Fact]
    public void Send_from_a_record_checks_to_logs_the_mail_and_keeps_note_and_attachment()
    {
        string user = "u" + Unique(), rowId = site.AddUser(user), contact = Unique(), subject = "Record " + Unique();
        site.Exec("insert into contacts (af_row_id, name, email, city, owner_id) values (@p0, 'Grace Hopper', 'grace@example.org', 'Arlington', @p1)", contact, rowId);
        var b = site.Login(user, "pw");
        b.Get("Default2.aspx?pgs_id=ps_contacts&PK=" + contact + "&CnID=email");

        // On a record page, To must be a name the record's lookup offers. The user does not own
        // this contact, so the send is refused by name.
        b.Click("btnSend", new() { ["txtTo"] = "Ada Lovelace", ["txtSubject"] = subject });
        Assert.Contains("Ada Lovelace does not exits in To Lookup", b.Text("lblmessage"));
        Assert.Null(site.Mail(subject));

        // The 3000 bytes cycle through 0–255, so the stored document must keep every byte value.
        // The "&" in the file name checks encoding in the download link.
        byte[] bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        b.Click("btnSend", new() { ["txtTo"] = "Grace Hopper", ["txtSubject"] = subject }, ("R&D minutes.bin", bytes));
        Assert.Contains("Mail sent Successfully", b.Text("lblmessage"));
        Assert.Contains("disabled", b.Tag("btnSend"));
        Assert.Contains("disabled", b.Tag("btnSendTop"));
        Assert.Contains("To: \"Grace Hopper\" <grace@example.org>", site.Mail(subject));
        // sy_emails holds one row per owner with an attempt counter. The second send below raises
        // it to 2 instead of adding a row, which Single would reject.
        var log = site.Rows("select email_attempts, status, to_address from sy_emails where owner_id = @p0", rowId);
        Assert.Equal(new object[] { 1L, "Mail Sent Successfully", "Grace Hopper<grace@example.org>" }, log.Single());
        var note = site.Rows("select title, notes from sy_notes where related_af_row_id = @p0", contact).Single();
        Assert.Equal(subject + " [Email]", note[0]);
        Assert.Contains("To : Grace Hopper<grace@example.org>", note[1].ToString());
        var document = site.Rows("select fileContent, download_url from sy_documents where related_af_row_id = @p0", contact).Single();
        Assert.Equal(bytes, (byte[])document[0]);
        // The link text is the HTML-encoded file name.
        Assert.EndsWith(">R&amp;D minutes.bin</a>", document[1].ToString());

        b.Click("btnSend", new() { ["txtTo"] = "Grace Hopper", ["txtSubject"] = subject + " again" });
        Assert.Equal(2L, site.Rows("select email_attempts from sy_emails where owner_id = @p0", rowId).Single()[0]);
    }

    [Fact]
    public void Restricted_or_too_large_attachments_are_refused()
    {
        var b = site.Login();
        string subject = "Refused " + Unique();
        // A .exe upload is refused by type.
        b.Click("btnSend", new() { ["txtTo"] = "to@example.org", ["txtSubject"] = subject }, ("tool.exe", new byte[10]));
        Assert.Contains("Attached file type not supported", b.Text("lblmessage"));
        // 4,200,000 bytes is over 4 × 1,048,576 = 4,194,304, so the file is refused by size.
        b.Click("btnSend", new() { ["txtTo"] = "to@example.org", ["txtSubject"] = subject }, ("big.txt", new byte[4200000]));
        Assert.Contains("Exceeded the file attachment size limit of 4 MB", b.Text("lblmessage"));
        Assert.Null(site.Mail(subject));
    }

    [Fact]
    public void Cancel_goes_back_to_the_page_before()
    {
        // Each cancel button gets a fresh login and must land on /Default2.aspx with the record's
        // query parameters dropped.
        foreach (string button in new[] { "btnCancel", "btnCancelTop" })
        {
            var b = site.Login();
            b.Get("Default2.aspx?pgs_id=ps_contacts&PK=9000000000000001&CnID=email");
            b.Click(button);
            Assert.Equal("/Default2.aspx", b.Url.PathAndQuery);
        }
    }
}

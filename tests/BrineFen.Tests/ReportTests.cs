/*
 * Tests the report wizard page through its side-bar steps, postback events and image buttons. Each
 * test checks the options offered, the rows written to sy_report, report_source_filter and
 * sy_report_obj, and the report table rendered, previewed or exported. Helpers build a filter's
 * JSON text, start a contacts report, jump to a step and read table rows as "cell|cell" strings.
 * The side-bar steps are: 1 selected fields, 2 grouping, 3 filters, 4 owner, 5 save menu, 6
 * preview. Prepared seeds four tagged contacts and sets fields, grouping and filters for the
 * preview and export tests.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace BrineFen.Tests;

[Collection("site")]
public class ReportTests(SiteFixture site)
{
    /// <summary>
    /// Without pgs_id the page cannot check the owner right, and the owner stays fixed.
    /// </summary>
    const string Wizard = "ReportWizard_New.aspx?mn=45&pgs_id=ps_report";
    /// <summary>
    /// Row ids of the contacts object's Name, E-mail and City fields. They are posted in lstFields
    /// and filters and come back in selected_fields and report_source_filter.field.
    /// </summary>
    const string Name = "d000000000000001", Email = "d000000000000002", City = "d000000000000003";
    /// <summary>
    /// Full UniqueID of the save-options menu. An event posted to it with an item index picks that
    /// item.
    /// </summary>
    const string Menu = "ctl00$ContentPlaceHolder3$wz_Report$mnuOptions";

    static string Unique() => Guid.NewGuid().ToString("N").Substring(0, 10);

    /// <summary>
    /// Builds one hfFilterTable entry, with the condition in cnd and cndid and the value in txt and
    /// val. For example, Filter("City", City, "EQ", "Oslo") gives
    /// {"fld":"City","fldid":"d000000000000003","cnd":"EQ",...}. Several entries are joined with
    /// commas. Values are inserted as they are, so they must not contain a double quote or
    /// backslash.
    /// </summary>
    static string Filter(string field, string fieldId, string condition, string value) =>
        "{\"fld\":\"" + field + "\",\"fldid\":\"" + fieldId + "\",\"cnd\":\"" + condition + "\",\"cndid\":\"" + condition + "\",\"txt\":\"" + value + "\",\"val\":\"" + value + "\"}";

    /// <summary>
    /// Order matters. Choosing the object posts back with cmbObjects and the report name,
    /// StartNextButton then opens the fields step, and only there does btnAddField take the given
    /// ids.
    /// </summary>
    static Browser Start(Browser b, string reportName, params string[] fields)
    {
        b.Get(Wizard);
        b.Event("cmbObjects", "", new() { ["cmbObjects"] = "OBJECT@contacts", ["txtReportName"] = reportName });
        b.Click("StartNextButton");
        if (fields.Length > 0) b.Click("btnAddField", new() { ["lstFields"] = fields });
        return b;
    }

    /// <summary>
    /// Side-bar items are named ctl00, ctl01 and so on. Plain concatenation therefore only works
    /// for indexes 0 to 9.
    /// </summary>
    static void Step(Browser b, int index) => b.Event("ctl00$ContentPlaceHolder3$wz_Report$SideBarContainer$SideBarList$ctl0" + index + "$SideBarButton");

    static List<string> Texts(Browser b, string id) => b.Options(id).Select(o => o.Text).ToList();

    /// <summary>
    /// Takes the first table with class "report" and turns each row opening with a td into cells
    /// joined by "|". For example,
    /// "&lt;tr&gt;&lt;td&gt;P1&lt;/td&gt;&lt;td&gt;O&lt;/td&gt;&lt;/tr&gt;" gives "P1|O", and an
    /// empty city gives "P3|". Without RegexOptions.Singleline "." skips newlines, so the table
    /// must be on one line; if no table is found, the result is an empty list.
    /// </summary>
    static List<string> ReportRows(string html) =>
        Regex.Matches(Regex.Match(html, "<table class=\"report\".*?</table>").Value, "<tr><td>(.*?)</tr>").Select(m => m.Groups[1].Value.Replace("</td><td>", "|").Replace("</td>", "")).ToList();

    [Fact]
    public void New_report_offers_the_objects_and_the_user_as_owner()
    {
        var b = site.Login();
        b.Get(Wizard);
        // Assert.Single with a value checks that exactly one option has that text.
        Assert.Single(Texts(b, "cmbObjects"), "Contacts");
        Assert.Single(Texts(b, "cmbObjects"), "Users");
        Assert.Contains("report.gif", b.Text("Label3"));
        Step(b, 4);
        // The admin is offered itself as owner and can change it.
        Assert.Equal("admin", b.Value("txt_owner_id"));
        Assert.Equal("a0000000000000a1", b.Value("owner_id"));
        Assert.DoesNotContain("disabled", b.Tag("txt_owner_id"));

        string clerk = "c" + Unique();
        site.AddUser(clerk);
        b = site.Login(clerk, "pw");
        b.Get(Wizard);
        // A plain user gets a blank first option and Users only, a disabled owner and no lookup
        // icon. An empty Tag means the element is absent.
        Assert.Equal(new[] { "", "Users" }, Texts(b, "cmbObjects"));
        Step(b, 4);
        Assert.Equal(clerk, b.Value("txt_owner_id"));
        Assert.Contains("disabled", b.Tag("txt_owner_id"));
        Assert.Equal("", b.Tag("imgsearch"));

        // Without the page set the right cannot be checked, and the owner stays fixed.
        b.Get("ReportWizard_New.aspx?mn=45");
        Step(b, 4);
        Assert.Contains("disabled", b.Tag("txt_owner_id"));

        // A role with access to two reports is offered the objects of both.
        string role = "r" + Unique(), reader = "r" + Unique();
        // One Unique prefix with "a" and "b" appended makes two report-access rows for the role.
        // The SQL operator || joins the strings.
        site.Exec("insert into sy_report_acc values (@p0 || 'a', @p1, 1), (@p0 || 'b', @p1, 1); insert into sy_report_obj values (@p0 || 'a', 'users'), (@p0 || 'b', 'contacts')", Unique(), role);
        site.AddUser(reader, role);
        b = site.Login(reader, "pw");
        b.Get(Wizard);
        Assert.Equal(new[] { "", "Contacts", "Users" }, Texts(b, "cmbObjects"));
    }

    [Fact]
    public void Choosing_an_object_fills_its_fields_filter_fields_and_conditions()
    {
        var b = Start(site.Login(), "Fields");
        // Fields are listed in object order. Filter fields are sorted by label after a
        // placeholder, and condition values come in a fixed order.
        Assert.Equal(new[] { "Name", "E-mail", "City", "Owner" }, Texts(b, "lstFields"));
        Step(b, 3);
        Assert.Equal(new[] { "--Select a field--", "City", "E-mail", "Name" }, Texts(b, "cmdColumn_Name"));
        Assert.Equal(new[] { "EQ", "NEQ", "LT", "GT", "LIKE", "IN", "NIN", "NULL", "NNULL" }, b.Options("cmbCondition").Select(o => o.Value));
    }

    [Fact]
    public void Grouping_adds_lists_up_to_three()
    {
        var b = Start(site.Login(), "Groups", Name, City);
        Step(b, 2);
        // The group list is a blank option followed by the selected fields, in the order they were
        // added. Each Add reveals one more list, and the third disables the button, so there are
        // at most three.
        Assert.Equal(new[] { "", "Name", "City" }, Texts(b, "ddlGroup1"));
        Assert.Equal("", b.Tag("ddlGroup2"));
        b.Click("btnAddGrouping");
        Assert.NotEqual("", b.Tag("ddlGroup2"));
        Assert.DoesNotContain("disabled", b.Tag("btnAddGrouping"));
        b.Click("btnAddGrouping");
        Assert.NotEqual("", b.Tag("ddlGroup3"));
        Assert.Contains("disabled", b.Tag("btnAddGrouping"));
    }

    [Fact]
    public void Saving_stores_the_report_its_filters_and_object()
    {
        string name = "Saved " + Unique();
        var b = site.Login();
        b.Get(Wizard);
        b.Event("cmbObjects", "", new() { ["cmbObjects"] = "OBJECT@contacts", ["txtReportName"] = name });
        // Saving before any field is chosen shows a message and moves on no further.
        b.ClickImage("btnSaveRep_start");
        Assert.Equal("Please select one or more fields from the list", b.Text("lblFieldsMsg1"));

        b.Click("StartNextButton");
        b.Click("btnAddField", new() { ["lstFields"] = new[] { Name, City } });
        Step(b, 3);
        b.Click("StepNextButton", new() { ["hfFilterTable"] = Filter("City", City, "EQ", "Oslo") });
        // An owner name that matches no user blocks the save, and no sy_report row is written.
        b.ClickImage("btnSaveRep_step", new() { ["txt_owner_id"] = "nobody" });
        Assert.Contains("Invalid data for Owner :nobody", b.Text("lblMessage"));
        Assert.Empty(site.Rows("select * from sy_report where report_name = @p0", name));

        b.ClickImage("btnSaveRep_step", new() { ["txt_owner_id"] = "admin" });
        var report = site.Rows("select af_row_id, source_object, selected_fields, owner_id from sy_report where report_name = @p0", name).Single();
        // Skip(1) drops the generated af_row_id. Selected fields are stored as their ids joined by
        // commas, in the order added.
        Assert.Equal(new object[] { "contacts", Name + "," + City, "a0000000000000a1" }, report.Skip(1));
        Assert.Equal(new object[] { 1L, City, "EQ", "Oslo" }, site.Rows("select sequence, field, condition, field_value from report_source_filter where report_id = @p0", report[0]).Single());
        Assert.Equal("contacts", site.Rows("select object_id from sy_report_obj where rpt_id = @p0", report[0]).Single()[0]);

        // Items 0, 6 and 1 are posted in turn, each after reloading the saved report, and must
        // leave exactly two reports with this name.
        foreach (string item in new[] { "0", "6", "1" })
        {
            b.Get(Wizard + "&PK=" + report[0]);
            Step(b, 5);
            b.Event(Menu, item);
        }
        Assert.Equal(2, site.Rows("select * from sy_report where report_name = @p0", name).Count);
    }

    /// <summary>Contacts for a report: three that the filters below match and one they do not.</summary>
    Browser Prepared(string tag)
    {
        // Four contacts share the tag: P1 in city tagO, P2 in tagB, P3 with no city, P5 in tagT,
        // all owned by the admin row.
        site.Exec("insert into contacts (af_row_id, name, city, owner_id) values (@p0 || '1', @p0 || 'P1', @p0 || 'O', 'a0000000000000a1'), (@p0 || '2', @p0 || 'P2', @p0 || 'B', 'a0000000000000a1'), (@p0 || '3', @p0 || 'P3', null, 'a0000000000000a1'), (@p0 || '5', @p0 || 'P5', @p0 || 'T', 'a0000000000000a1')", tag);
        var b = Start(site.Login(), "Preview " + tag, Name, City);
        // The first Next moves from fields to grouping; the second sets City as group 1 and opens
        // the filters step.
        b.Click("StepNextButton");
        b.Click("StepNextButton", new() { ["ddlGroup1"] = City });
        // The filter is city = tagO OR name IN {P2, P3}. IN values are separated by "|", with a
        // trailing "|".
        b.Click("StepNextButton", new() { ["hfFilterTable"] = Filter("City", City, "EQ", tag + "O") + "," + Filter("Name", Name, "IN", tag + "P2|" + tag + "P3|"), ["txtFilterGrouping"] = "1 or 2" });
        Step(b, 6);
        return b;
    }

    [Fact]
    public void Preview_shows_exactly_the_rows_the_filters_match_ordered_by_the_groups()
    {
        string tag = Unique();
        var b = Prepared(tag);
        b.Click("btnPreview");
        // P1 matches on city, and P2 and P3 match on name; P5 matches neither. Ordering by the
        // City group puts the null city first, then B, then O, so the rows are P3, P2, P1.
        Assert.Equal(new[] { tag + "P3|", tag + "P2|" + tag + "B", tag + "P1|" + tag + "O" }, ReportRows(b.Html));

        Step(b, 3);
        // City is null AND name = P3, which leaves only P3.
        b.Click("StepNextButton", new() { ["hfFilterTable"] = Filter("City", City, "NULL", "") + "," + Filter("Name", Name, "EQ", tag + "P3"), ["txtFilterGrouping"] = "1 and 2" });
        Step(b, 6);
        b.Click("btnPreview");
        Assert.Equal(new[] { tag + "P3|" }, ReportRows(b.Html));

        // "Not equal to" (true for an empty city too) is one term of the grouping.
        site.Exec("update contacts set email = 'p@example.org' where af_row_id in (@p0 || '1', @p0 || '2', @p0 || '3')", tag);
        Step(b, 3);
        // P5 has no e-mail, so NNULL drops it, and NEQ drops P1. This leaves P3 (null city) and
        // P2, in group order.
        b.Click("StepNextButton", new() { ["hfFilterTable"] = Filter("City", City, "NEQ", tag + "O") + "," + Filter("E-mail", Email, "NNULL", "") + "," + Filter("Name", Name, "IN", tag + "P1|" + tag + "P2|" + tag + "P3|" + tag + "P5|"), ["txtFilterGrouping"] = "1 and 2 and 3" });
        Step(b, 6);
        b.Click("btnPreview");
        Assert.Equal(new[] { tag + "P3|", tag + "P2|" + tag + "B" }, ReportRows(b.Html));

        // So is "Equals" with several values.
        Step(b, 3);
        // EQ with "O|B|" matches either city; ANDed with name = P1 it leaves only P1.
        b.Click("StepNextButton", new() { ["hfFilterTable"] = Filter("Name", Name, "EQ", tag + "P1") + "," + Filter("City", City, "EQ", tag + "O|" + tag + "B|"), ["txtFilterGrouping"] = "1 and 2" });
        Step(b, 6);
        b.Click("btnPreview");
        Assert.Equal(new[] { tag + "P1|" + tag + "O" }, ReportRows(b.Html));
    }

    [Fact]
    public void Export_sends_the_filtered_rows_as_an_attachment()
    {
        string tag = Unique();
        var b = Prepared(tag);
        // There are three ways to export: the image button, the link with XLS picked, and menu
        // item 0. Each must return an Excel attachment whose body, read as UTF-8 HTML, holds the
        // three filtered rows.
        foreach (Action export in new Action[] { () => b.ClickImage("btnExport"), () => b.Event("lnkExport", "", new() { ["ddlExport"] = "XLS" }), () => b.Event("ctl00$ContentPlaceHolder3$wz_Report$mnuExportoptions", "0") })
        {
            export();
            Assert.Equal("application/vnd.ms-excel", b.Response.Content.Headers.ContentType.MediaType);
            Assert.Equal("attachment; filename=report.xls", b.Response.Content.Headers.ContentDisposition.ToString());
            Assert.Equal(3, ReportRows(System.Text.Encoding.UTF8.GetString(b.Body)).Count);
        }
    }

    [Fact]
    public void Saved_report_opens_to_edit_to_copy_and_to_view()
    {
        string id = Unique(), name = "Open " + id, clerk = "c" + Unique(), clerkRow = site.AddUser(clerk);
        // The report is owned by the clerk and grouped by City, with one filter stored with
        // condition code EQ and value London.
        site.Exec("insert into sy_report (af_row_id, report_name, source_object, selected_fields, group_fields, source_filter_grouping, owner_id) values (@p0, @p1, 'contacts', @p2, @p3, '', @p4); insert into report_source_filter values (@p0, 1, @p3, 'EQ', 'London', 'contacts')",
            id, name, Name + "," + City, City, clerkRow);
        var b = site.Login();
        b.Get(Wizard + "&PK=" + id);
        Assert.Equal(name, b.Value("txtReportName"));
        // The stored code EQ is shown in hfFilterTable as its label "Equals".
        Assert.Contains(Filter("City", City, "EQ", "London").Replace("\"cnd\":\"EQ\"", "\"cnd\":\"Equals\""), b.Value("hfFilterTable"));
        Step(b, 1);
        Assert.Equal(new[] { "Name", "City" }, Texts(b, "lstSelectedFields1"));
        Step(b, 4);
        Assert.Equal(clerk, b.Value("txt_owner_id"));

        // CPY=1 followed by save item 0 adds a copy owned by the admin and leaves the clerk's
        // original in place.
        b.Get(Wizard + "&PK=" + id + "&CPY=1");
        Step(b, 5);
        b.Event(Menu, "0");
        Assert.Equal(new[] { "a0000000000000a1", clerkRow }.OrderBy(o => o), site.Rows("select owner_id from sy_report where report_name = @p0", name).Select(r => r[0].ToString()).OrderBy(o => o));

        // vmode=1 renders the report directly; only the seeded London contact passes its filter.
        b.Get(Wizard + "&PK=" + id + "&vmode=1");
        Assert.Equal(new[] { "Ada Lovelace|London" }, ReportRows(b.Html));

        // A filter on a field the object no longer has is kept, and the report does not run without it.
        const string Gone = "d0000000000000ff";
        // The added filter refers to a field id the contacts object does not have, and the
        // grouping now requires both filters.
        site.Exec("insert into report_source_filter values (@p0, 2, @p1, 'EQ', 'x', 'contacts'); update sy_report set source_filter_grouping = '1 and 2' where af_row_id = @p0", id, Gone);
        b.Get(Wizard + "&PK=" + id);
        Assert.Contains(Gone, b.Value("hfFilterTable"));
        Step(b, 5);
        b.Event(Menu, "0");
        // After saving again, both filter rows remain, in sequence order.
        Assert.Equal(new object[] { City, Gone }, site.Rows("select field from report_source_filter where report_id = @p0 order by sequence", id).Select(r => r[0]));
        b.Get(Wizard + "&PK=" + id + "&vmode=1");
        Assert.Empty(ReportRows(b.Html));
    }

    [Fact]
    public void Cancel_goes_back_to_the_page_before()
    {
        var b = site.Login();
        b.Get(Wizard);
        // Cancel returns to /Default2.aspx with no query.
        b.Click("CancelButton");
        Assert.Equal("/Default2.aspx", b.Url.PathAndQuery);
    }
}

/*
 * Exercises the site started once by SiteFixture, checking that login succeeds or fails as
 * expected and that pages without a session lead to the login page.
 */
using Xunit;

namespace BrineFen.Tests;

[Collection("site")]
public class SiteTests(SiteFixture site)
{
    [Fact]
    public void Seeded_user_logs_in_and_reaches_the_compose_page()
    {
        var b = site.Login();
        Assert.EndsWith("/Default2.aspx", b.Url.AbsolutePath);
        Assert.Contains("id=\"txtFrom\"", b.Html);
    }

    [Fact]
    public void Wrong_or_empty_login_stays_on_the_login_page()
    {
        foreach (var (user, password) in new[] { ("admin", "wrong"), ("", "") })
        {
            var b = site.Login(user, password);
            Assert.EndsWith("/Login.aspx", b.Url.AbsolutePath);
            // Both a wrong password and empty fields must show the same error.
            Assert.Contains("Invalid user id or password", b.Html);
        }
    }

    [Fact]
    public void Pages_without_a_session_go_to_the_login()
    {
        foreach (string page in new[] { "Default2.aspx", "ReportWizard_New.aspx?mn=45&pgs_id=ps_report" })
        {
            var b = new Browser(SiteFixture.Port);
            b.Get(page);
            Assert.EndsWith("/Login.aspx", b.Url.AbsolutePath);

            b = site.Login();
            // Drops only the session cookie, checking that a lapsed session sends the user back to
            // login even though the login cookie remains.
            b.EndSession();
            b.Get(page);
            Assert.EndsWith("/Login.aspx", b.Url.AbsolutePath);
        }
    }
}

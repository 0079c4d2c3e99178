using System.Collections.Generic;
using System.Web;

/// <summary>
/// Keeps the pages visited in the session, to go back from a page.
/// </summary>
public class Navigator
{
    /// <summary>
    /// Records the current page and returns the page before it (the home page when there is none).
    /// </summary>
    public static string getURL(string currentUrl)
    {
        List<string> pages = HttpContext.Current.Session["Navigator"] as List<string> ?? new List<string>();
        int index = pages.IndexOf(currentUrl);
        if (index >= 0)
        {
            pages.RemoveRange(index + 1, pages.Count - index - 1);
        }
        else
        {
            pages.Add(currentUrl);
        }
        HttpContext.Current.Session["Navigator"] = pages;
        return pages.Count > 1 ? pages[pages.Count - 2] : "Default2.aspx";
    }
}

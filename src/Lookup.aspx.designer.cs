//------------------------------------------------------------------------------
// Control fields of the page's markup.
//------------------------------------------------------------------------------

public partial class Lookup
{
    protected global::System.Web.UI.WebControls.Literal litRows;
}

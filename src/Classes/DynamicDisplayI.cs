using System.Web.UI;

public class DynamicDisplayI
{
    /// <summary>
    /// Sets the attribute, replacing a value it had.
    /// </summary>
    public void setAttribute(AttributeCollection attributes, string name, string value)
    {
        attributes[name] = value;
    }
}

using System;
using System.Globalization;

public class GenerateGrid
{
    /// <summary>
    /// A stored date ("da") or date and time ("dt") as the user reads it; the text as it is when it is no date.
    /// </summary>
    public string manageDateTimeValues(string type, string value)
    {
        DateTime date;
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return value;
        }
        return type == "dt" ? date.ToString("g", CultureInfo.CurrentCulture) : date.ToString("d", CultureInfo.CurrentCulture);
    }
}

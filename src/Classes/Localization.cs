using System;
using System.Globalization;

public class Localization
{
    /// <summary>
    /// The user's date as yyyy-MM-dd; the text as it is when it is no date.
    /// </summary>
    public string getInvariantDate(string value)
    {
        DateTime date;
        return DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date) ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : value;
    }
}

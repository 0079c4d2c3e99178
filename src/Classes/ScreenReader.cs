using System;

public class ScreenReader
{
    /// <summary>
    /// A new unique row id (af_row_id) of 16 hex digits.
    /// </summary>
    public string getHashKey()
    {
        return Guid.NewGuid().ToString("N").Substring(0, 16);
    }
}

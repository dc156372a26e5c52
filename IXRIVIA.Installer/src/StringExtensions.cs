using System.Collections.Generic;

internal static class StringExtensions
{
    /// <summary>
    /// Splits on the delimiter except inside single or double quotes; quote characters stay in the
    /// token. Example: `a "b c" d` gives [a, "b c", d]. Whitespace-only tokens are dropped, so runs
    /// of delimiters yield no empty entries.
    /// </summary>
    public static string[] SplitQuoted(this string str, char delimiter = ' ')
    {
        var result = new List<string>();

        if (string.IsNullOrWhiteSpace(str))
        {
            // Null, empty or whitespace input returns an empty array rather than null.
            return result.ToArray(); // empty, but not funky
        }

        var index = 0;
        var currentToken = "";
        var inQuoteDouble = false;
        var inQuoteSingle = false;

        for (; index < str.Length; ++index)
        {
            // [ ignore ] any delimiters encountered while inside single/double quotation marks
            if (str[index] == delimiter && !(inQuoteDouble || inQuoteSingle))
            {
                // [ finish ]
                // act A: collection current token
                if (!string.IsNullOrWhiteSpace(currentToken))
                {
                    result.Add(currentToken);
                }

                // act B: reset current token
                currentToken = "";

                // avoid falling through...
                continue;
            }

            // A quote of the other kind inside a quoted run is plain text, so `"it's"` ends with
            // its double quotes and later delimiters are split on.
            if (str[index] == '"' && !inQuoteSingle)
            {
                inQuoteDouble = !inQuoteDouble;
            }

            if (str[index] == '\'' && !inQuoteDouble)
            {
                inQuoteSingle = !inQuoteSingle;
            }

            // append the next character to the current token
            currentToken += $"{str[index]}";
        }

        // collection what ever bit/bobs remain since the guard rail
        if (!string.IsNullOrWhiteSpace(currentToken))
        {
            // The last token has no trailing delimiter, so it is only collected here.
            result.Add(currentToken);
        }

        return result.ToArray();
    }

}

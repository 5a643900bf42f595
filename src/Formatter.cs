/*
 * Static filters that reduce text typed into numeric fields to characters a number parser can use,
 * keeping their order without checking that the result is a valid number.
 */
using System.Linq;
using System.Text;
using static System.Net.Mime.MediaTypeNames;

namespace PathMaster 
{

public class Formatter
{
    /// <summary>
    /// Keeps ASCII digits and '+', maps '-' and the Unicode minus to '-', and comma or dot to '.',
    /// e.g. "−1,5 mm" becomes "-1.5".
    /// </summary>
    public static string Clean_FPText(string s)
    {
        StringBuilder sb = new();
        foreach (char c in s)
        {
            if (char.IsAsciiDigit(c) || c == '+')
            {
                sb.Append(c);
            }
            else if (c == '-' || c == '−') // минус
            {
                sb.Append('-');
            }
            else if (c == ',' || c == '.') // запятая
            {
                sb.Append('.');
            }
        }
        return sb.ToString();
    }
    public static string Clean_IntText(string s)
    {
        // Signs and separators are dropped, so "-12.5" becomes "125".
        return new string(s.Where(char.IsDigit).ToArray());
    }
    public static string Clean_PercentText(string s)
    {
        StringBuilder sb = new();
        foreach (char c in s)
        {
            if (char.IsAsciiDigit(c) || c == '%' || c == '+')
            {
                sb.Append(c);
            }
            else if (c == '-' || c == '−') // минус
            {
                sb.Append('-');
            }
            else if (c == ',' || c == '.') // запятая
            {
                sb.Append('.');
            }
        }
        return sb.ToString();
    }
}
}

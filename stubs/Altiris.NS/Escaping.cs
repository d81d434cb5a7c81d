// Stand-in for the Symantec Management Platform's Altiris.Common.Escaping (the host program's API, not served).
using System.Text;
using System.Xml;

namespace Altiris.Common
{
    public enum EscapeFor
    {
        SqlFieldName,
        HtmlAttribute,
        Xml
    }

    public static class Escaping
    {
        public static string Escape(string value, EscapeFor escapeFor)
        {
            if (value == null)
            {
                return null;
            }

            switch (escapeFor)
            {
                case EscapeFor.SqlFieldName:
                    // the name goes between quotes in the SQL that follows
                    return value.Replace("'", "''");
                case EscapeFor.HtmlAttribute:
                    return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
                default:
                    // a whole document: the markup stays, characters that XML can't hold go
                    StringBuilder sb = new StringBuilder(value.Length);
                    foreach (char c in value)
                    {
                        if (XmlConvert.IsXmlChar(c) || char.IsSurrogate(c))
                        {
                            sb.Append(c);
                        }
                    }
                    return sb.ToString();
            }
        }
    }
}

// Stand-in for the Symantec Management Platform's Altiris.Common.Escaping (the host program's API, not served).
namespace Altiris.Common
{
    public enum EscapeFor
    {
        SqlFieldName,
        HtmlAttribute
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
                default:
                    return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
            }
        }
    }
}

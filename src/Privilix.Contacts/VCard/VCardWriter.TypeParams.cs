using Privilix.Contacts.Model;

namespace Privilix.Contacts.VCard;

public static partial class VCardWriter
{
    /// <summary>
    /// The parameter text after a property name: 2.1 writes each type and PREF bare, 3.0 one TYPE
    /// list with PREF among its values, 4.0 one TYPE list and PREF=1. TEL's own 4.0 type list is
    /// quoted, as RFC 6350 writes it (TYPE="voice,home").
    /// </summary>
    private static string TypeParams(IEnumerable<string> types, bool pref, VCardVersion v, bool telForm = false)
    {
        List<string> list = types.Select(t => t.Trim().ToUpperInvariant()).Where(t => t.Length > 0).Distinct().ToList();
        System.Text.StringBuilder sb = new();
        if (v == VCardVersion.V21)
        {
            foreach (string t in list)
            {
                sb.Append(';').Append(t);
            }

            return pref ? sb.Append(";PREF").ToString() : sb.ToString();
        }

        if (v != VCardVersion.V40 && pref)
        {
            list.Add("PREF");
        }

        if (list.Count > 0)
        {
            string joined = string.Join(",", list);
            sb.Append(";TYPE=").Append(telForm && v == VCardVersion.V40 && list.Count > 1 ? "\"" + joined + "\"" : joined);
        }

        return v == VCardVersion.V40 && pref ? sb.Append(";PREF=1").ToString() : sb.ToString();
    }
}

// Stand-in for UnityEngine.WWWForm: fields encoded as application/x-www-form-urlencoded.
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> campos = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => campos.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public byte[] data
        {
            get
            {
                var sb = new StringBuilder();
                foreach (var c in campos)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(WebUtility.UrlEncode(c.Key)).Append('=').Append(WebUtility.UrlEncode(c.Value));
                }
                return Encoding.UTF8.GetBytes(sb.ToString());
            }
        }
    }
}

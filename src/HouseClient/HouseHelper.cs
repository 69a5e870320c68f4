using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Openlab.Utils.Html;

namespace HouseClient
{
    public class HouseHelper
    {
        public static readonly HouseHelper Instance = new HouseHelper();

        /// <summary>
        /// The raw value of a query parameter, or null.
        /// </summary>
        public string GetUrlParamByName(string url, string name)
        {
            int start = url == null ? -1 : url.IndexOf('?');
            if (start < 0)
            {
                return null;
            }
            foreach (var pair in url.Substring(start + 1).Split('&', '#'))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && CrawlHelper.EqualsString(parts[0], name))
                {
                    return parts[1];
                }
            }
            return null;
        }

        /// <summary>
        /// The arguments enclosed in quote, in order: "f('a',1,'b')" gives a and b.
        /// </summary>
        public string[] ParseJsParam(string js, char quote)
        {
            var items = new List<string>();
            int start = js.IndexOf(quote);
            while (start >= 0)
            {
                int end = js.IndexOf(quote, start + 1);
                if (end < 0)
                {
                    break;
                }
                items.Add(js.Substring(start + 1, end - start - 1));
                start = js.IndexOf(quote, end + 1);
            }
            return items.ToArray();
        }

        public string GetInnerText(string html)
        {
            return HtmlDocument.Create(html).Root.Text;
        }
    }

    public static class HouseIdHelper
    {
        /// <summary>
        /// The text between the last startChar and the next endChar: ".../sell/123.html" with '/'
        /// and '.' gives 123.
        /// </summary>
        public static string Substring(string s, char startChar, char endChar)
        {
            int start = s.LastIndexOf(startChar) + 1;
            int end = s.IndexOf(endChar, start);
            return end < 0 ? s.Substring(start) : s.Substring(start, end - start);
        }
    }

    public static class SuperUploadImage
    {
        /// <summary>
        /// The text of the page's last script element, or an empty string.
        /// </summary>
        public static string GetLastJs(HtmlDocument doc)
        {
            var last = doc.GetElementsByTagName("script").LastOrDefault();
            return last == null ? string.Empty : last.Text.Trim();
        }
    }

    public static class JSON
    {
        /// <summary>
        /// A Hashtable for an object, an ArrayList for an array, else the value.
        /// </summary>
        public static object JsonDecode(string json)
        {
            return Convert(JToken.Parse(json));
        }

        private static object Convert(JToken token)
        {
            var obj = token as JObject;
            if (obj != null)
            {
                var table = new Hashtable();
                foreach (var property in obj.Properties())
                {
                    table[property.Name] = Convert(property.Value);
                }
                return table;
            }
            var array = token as JArray;
            if (array != null)
            {
                return new ArrayList(array.Select(Convert).ToList());
            }
            return ((JValue)token).Value;
        }
    }
}

/*
 * Parses HTML through HtmlAgilityPack and returns HtmlElement wrappers for the parsed nodes. Its
 * static constructor changes HtmlAgilityPack's shared parse flags before the first parse, which
 * affects every HtmlAgilityPack document the process parses afterwards.
 */
using System.Collections.Generic;

namespace Openlab.Utils.Html
{
    /// <summary>
    /// A parsed HTML page, read through HtmlAgilityPack.
    /// </summary>
    public class HtmlDocument
    {
        private HtmlAgilityPack.HtmlDocument doc;

        static HtmlDocument()
        {
            // Without these flags a form encloses its controls and an option its text.
            HtmlAgilityPack.HtmlNode.ElementsFlags.Remove("form");
            // ElementsFlags is static, so this change also applies to any HtmlAgilityPack parsing
            // outside this class once this type is first used.
            HtmlAgilityPack.HtmlNode.ElementsFlags.Remove("option");
        }

        public static HtmlDocument Create(string html)
        {
            var document = new HtmlDocument();
            document.doc = new HtmlAgilityPack.HtmlDocument();
            // A null string is loaded as an empty one, giving an empty document rather than an
            // exception.
            document.doc.LoadHtml(html ?? string.Empty);
            return document;
        }

        internal HtmlElement Root
        {
            get { return new HtmlElement(doc.DocumentNode); }
        }

        public List<HtmlElement> GetElementsByTagName(string tagName)
        {
            return Root.GetElementsByTagName(tagName);
        }

        public HtmlElement GetElementById(string id)
        {
            var node = doc.GetElementbyId(id);
            // Null when no element has that id.
            return node == null ? null : new HtmlElement(node);
        }
    }
}

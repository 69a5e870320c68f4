/*
 * Wraps a single HtmlAgilityPack node and gives its decoded text, its attributes and its
 * descendants found by tag name, with entities decoded before text or attribute values reach
 * callers.
 */
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace Openlab.Utils.Html
{
    /// <summary>
    /// One element of an HtmlDocument.
    /// </summary>
    public class HtmlElement
    {
        internal HtmlElement(HtmlNode node)
        {
            this.Node = node;
        }

        internal HtmlNode Node { get; private set; }

        /// <summary>
        /// The inner text with entities decoded, so &amp;nbsp; becomes \u00A0.
        /// </summary>
        public string Text
        {
            get { return HtmlEntity.DeEntitize(this.Node.InnerText); }
        }

        public string CssClass
        {
            get { return this.Node.GetAttributeValue("class", string.Empty); }
        }

        public string GetAttributeString(string name, string defaultValue)
        {
            var attribute = this.Node.Attributes[name];
            // A missing attribute gives defaultValue untouched, while a present one, even if
            // empty, gives its decoded value.
            return attribute == null ? defaultValue : HtmlEntity.DeEntitize(attribute.Value);
        }

        public List<HtmlElement> GetElementsByTagName(string tagName)
        {
            // The tag name is lowercased to match how HtmlAgilityPack stores names; only
            // descendants are searched, so the element itself is never returned.
            return this.Node.Descendants(tagName.ToLowerInvariant()).Select(n => new HtmlElement(n)).ToList();
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Text;
using Openlab.Utils.Html;

namespace HouseClient
{
    /// <summary>
    /// A form and the fields it would post, filled in by the site classes before posting.
    /// </summary>
    public class HousePostWebPage
    {
        public HousePostWebPage()
        {
            this.Fields = new List<TextField>();
        }

        public HtmlElement Form { get; private set; }

        public List<TextField> Fields { get; private set; }

        /// <summary>
        /// Reads the first form in html with its named controls: inputs (but files), selects with
        /// their selected option or else their first, and textareas.
        /// </summary>
        public static HousePostWebPage Create(string html)
        {
            var page = new HousePostWebPage();
            page.Form = HtmlDocument.Create(html).GetElementsByTagName("form").FirstOrDefault();
            if (page.Form == null)
            {
                return page;
            }
            foreach (var node in page.Form.Node.Descendants().Where(n => n.Name == "input" || n.Name == "select" || n.Name == "textarea"))
            {
                var ele = new HtmlElement(node);
                string name = ele.GetAttributeString("name", string.Empty);
                string type = ele.GetAttributeString("type", "text").ToLowerInvariant();
                if (name.Length == 0 || type == "file")
                {
                    continue;
                }
                TextField field;
                if (node.Name == "select")
                {
                    var options = ele.GetElementsByTagName("option");
                    var selected = options.FirstOrDefault(o => o.Node.Attributes["selected"] != null) ?? options.FirstOrDefault();
                    field = new TextField(name, selected == null ? string.Empty : OptionValue(selected));
                }
                else if (node.Name == "textarea")
                {
                    field = new TextField(name, ele.Text);
                }
                else
                {
                    bool checkable = type == "radio" || type == "checkbox";
                    field = new TextField(name, ele.GetAttributeString("value", checkable ? "on" : string.Empty));
                    field.Checked = !checkable || node.Attributes["checked"] != null;
                }
                field.Ele = ele;
                page.Fields.Add(field);
            }
            return page;
        }

        /// <summary>
        /// The outer HTML of the index-th form in html, counted from 1; empty when there is none.
        /// </summary>
        public static string GetFormHtmlByIndex(string html, int index)
        {
            var forms = HtmlDocument.Create(html).GetElementsByTagName("form");
            return index >= 1 && index <= forms.Count ? forms[index - 1].Node.OuterHtml : string.Empty;
        }

        public void AddField(TextField field)
        {
            this.Fields.Add(field);
        }

        public void Remove(string name)
        {
            this.Fields.RemoveAll(f => f.FieldName == name);
        }

        /// <summary>
        /// Sets the field of that name, or adds it as a hidden field.
        /// </summary>
        public void SetValue(string name, string value)
        {
            var field = GetFieldByName(name);
            if (field == null)
            {
                AddField(new TextField(name, value));
            }
            else
            {
                field.FieldValue = value;
            }
        }

        public TextField GetFieldByName(string name)
        {
            return this.Fields.FirstOrDefault(f => f.FieldName == name);
        }

        public TextField GetFieldByHtmlElement(HtmlElement ele)
        {
            return this.Fields.FirstOrDefault(f => f.Ele != null && f.Ele.Node == ele.Node);
        }

        public void SetFieldValue(HtmlElement ele, string value)
        {
            var field = GetFieldByHtmlElement(ele);
            if (field != null)
            {
                field.FieldValue = value;
            }
        }

        public void SetSelectByText(HtmlElement ele, string text)
        {
            SetSelectByText(ele, text, -1);
        }

        /// <summary>
        /// Chooses the option whose text matches; with no match the option at defaultIndex, or
        /// nothing when it is -1.
        /// </summary>
        public void SetSelectByText(HtmlElement ele, string text, int defaultIndex)
        {
            var options = ele.GetElementsByTagName("option");
            int index = FindByText(options.Select(o => o.Text).ToList(), text);
            SelectOption(ele, options, index < 0 ? defaultIndex : index);
        }

        public void SetSelectByValue(HtmlElement ele, string value, int defaultIndex)
        {
            var options = ele.GetElementsByTagName("option");
            int index = options.FindIndex(o => OptionValue(o) == value);
            SelectOption(ele, options, index < 0 ? defaultIndex : index);
        }

        public void SelectRadioByNextText(HtmlElement ele, string text)
        {
            SelectRadioByNextText(ele, text, -1);
        }

        /// <summary>
        /// Checks the radio of ele's group whose following text matches; with no match the radio
        /// at defaultIndex, or none when it is -1.
        /// </summary>
        public void SelectRadioByNextText(HtmlElement ele, string text, int defaultIndex)
        {
            var group = GetGroup(ele);
            int index = FindByText(group.Select(f => NextText(f.Ele)).ToList(), text);
            if (index < 0)
            {
                index = defaultIndex;
            }
            if (index >= 0 && index < group.Count)
            {
                group.ForEach(f => f.Checked = false);
                group[index].Checked = true;
            }
        }

        public void SelectedCheckboxByNextText(HtmlElement ele, List<string> texts)
        {
            SelectedCheckboxByNextText(ele, texts, true);
        }

        /// <summary>
        /// Checks each box of ele's group whose following text matches one of texts, after
        /// clearing the group when clear is true.
        /// </summary>
        public void SelectedCheckboxByNextText(HtmlElement ele, List<string> texts, bool clear)
        {
            var group = GetGroup(ele);
            if (clear)
            {
                group.ForEach(f => f.Checked = false);
            }
            var boxTexts = group.Select(f => NextText(f.Ele)).ToList();
            foreach (var text in texts ?? new List<string>())
            {
                int index = FindByText(boxTexts, text);
                if (index >= 0)
                {
                    group[index].Checked = true;
                }
            }
        }

        private List<TextField> GetGroup(HtmlElement ele)
        {
            string name = ele.GetAttributeString("name", string.Empty);
            return this.Fields.Where(f => f.Ele != null && f.FieldName == name && f.Ele.Node.Name == "input").ToList();
        }

        private void SelectOption(HtmlElement ele, List<HtmlElement> options, int index)
        {
            var field = GetFieldByHtmlElement(ele);
            if (field != null && index >= 0 && index < options.Count)
            {
                field.FieldValue = OptionValue(options[index]);
            }
        }

        private static string OptionValue(HtmlElement option)
        {
            return option.GetAttributeString("value", option.Text.Trim());
        }

        /// <summary>
        /// The first text that, trimmed, equals wanted, else the first that contains it; -1 when
        /// none does or wanted is empty.
        /// </summary>
        private static int FindByText(List<string> texts, string wanted)
        {
            if (string.IsNullOrEmpty(wanted))
            {
                return -1;
            }
            int index = texts.FindIndex(t => t.Trim() == wanted);
            return index >= 0 ? index : texts.FindIndex(t => t.Contains(wanted));
        }

        /// <summary>
        /// The text that follows a control in the page, up to the next control.
        /// </summary>
        private static string NextText(HtmlElement ele)
        {
            var sb = new StringBuilder();
            for (var node = ele.Node; node != null && node.Name != "form" && sb.ToString().Trim().Length == 0; node = node.ParentNode)
            {
                for (var next = node.NextSibling; next != null; next = next.NextSibling)
                {
                    if (next.DescendantsAndSelf().Any(n => n.Name == "input" || n.Name == "select" || n.Name == "textarea"))
                    {
                        break;
                    }
                    sb.Append(next.InnerText);
                }
            }
            return HtmlAgilityPack.HtmlEntity.DeEntitize(sb.ToString()).Trim();
        }
    }
}

using System.Collections.Generic;
using System.IO;
using Openlab.Utils.Html;

namespace HouseClient
{
    public enum TextFieldType
    {
        /// <summary>
        /// Posted as name=value.
        /// </summary>
        Normal,

        /// <summary>
        /// Posted as its raw value, without a name, such as a JSON body.
        /// </summary>
        Text
    }

    /// <summary>
    /// One field of a form page. A field is posted while Checked is true; radios and checkboxes
    /// start as the page has them, every other field starts checked.
    /// </summary>
    public class TextField
    {
        public TextField(string name, string value)
            : this(name, value, TextFieldType.Normal)
        {
        }

        public TextField(string name, string value, TextFieldType fieldType)
        {
            this.FieldName = name;
            this.FieldValue = value;
            this.FieldType = fieldType;
            this.Checked = true;
        }

        public string FieldName { get; private set; }

        public string FieldValue { get; set; }

        public TextFieldType FieldType { get; private set; }

        public bool Checked { get; set; }

        /// <summary>
        /// The element the field was read from; null for a field added by hand.
        /// </summary>
        public HtmlElement Ele { get; internal set; }
    }

    /// <summary>
    /// A file part of a multipart post, sent after its extra text fields.
    /// </summary>
    public class FileTextField : TextField
    {
        public FileTextField(Dictionary<string, string> extraFields, HouseImage image, string name, string contentType)
            : base(name, image == null ? string.Empty : Path.GetFileName(image.LocalImage))
        {
            this.ExtraFields = extraFields ?? new Dictionary<string, string>();
            this.Image = image;
            this.ContentType = contentType;
        }

        public Dictionary<string, string> ExtraFields { get; private set; }

        public HouseImage Image { get; private set; }

        public string ContentType { get; private set; }
    }
}

/*
 * Tests HttpHelper's posting against a local HttpListener. Send starts the listener on a free
 * port, lets the test post once, and keeps the request's content type and body in fields for the
 * asserts. Three posts are checked: a url-encoded form in GB2312, a raw text body with a given
 * content type, and a multipart body with a file.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Openlab.Utils.Net;
using Xunit;

namespace HouseClient.Tests
{
    /// <summary>
    /// Posts through HttpHelper to a listener that keeps what it was sent.
    /// </summary>
    public class HttpHelperTests
    {
        /// <summary>
        /// The site encoding; used for the helper, the reply and reading the multipart body.
        /// </summary>
        private static readonly Encoding Gb2312 = Encoding.GetEncoding("gb2312");

        private string contentType;

        private byte[] received;

        private void Send(System.Action<HttpHelper, string> post)
        {
            // Binding to port 0 makes the system pick a free port. The listener is stopped at once
            // so HttpListener can take that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Serves exactly one request on another thread. The fields are set before the reply,
            // so they are filled once serve.Wait returns.
            var serve = Task.Run(() =>
            {
                var context = listener.GetContext();
                this.contentType = context.Request.ContentType;
                var buffer = new MemoryStream();
                context.Request.InputStream.CopyTo(buffer);
                this.received = buffer.ToArray();
                // The reply is encoded in GB2312; the test checks that the helper decodes it back.
                context.Response.Close(Gb2312.GetBytes("收到"), false);
            });
            var helper = new HttpHelper { HtmEncoding = Gb2312 };
            post(helper, "http://127.0.0.1:" + port + "/post.php");
            serve.Wait();
            listener.Stop();
        }

        [Fact]
        public void FormIsUrlEncodedInTheSiteEncodingWithCheckedFieldsOnly()
        {
            var page = new HousePostWebPage();
            page.AddField(new TextField("atc_title", "出售：好房"));
            // An unchecked field is left out of the body.
            page.AddField(new TextField("off", "x") { Checked = false });
            string body = null;
            Send((helper, url) => helper.PostForm(url, page, ref body));
            Assert.Equal("收到", body);
            Assert.Equal("application/x-www-form-urlencoded", this.contentType);
            // The title is percent-encoded from its GB2312 bytes in lower-case hex, and the off
            // field is absent.
            Assert.Equal("atc_title=%b3%f6%ca%db%a3%ba%ba%c3%b7%bf", Encoding.ASCII.GetString(this.received));
        }

        [Fact]
        public void TextFieldIsSentRawWithTheGivenContentType()
        {
            var page = new HousePostWebPage();
            // TextFieldType.Text sends the value as the whole body, unencoded.
            page.AddField(new TextField("a", "{\"strID\":1}", TextFieldType.Text));
            var headers = new Dictionary<string, string> { { "Content-Type", "application/json; charset=utf-8" } };
            string body = null;
            Send((helper, url) => helper.PostForm(url, url, page, headers, ref body));
            // The content type passed in the headers replaces the form default.
            Assert.Equal("application/json; charset=utf-8", this.contentType);
            Assert.Equal("{\"strID\":1}", Encoding.ASCII.GetString(this.received));
        }

        [Fact]
        public void MultipartSendsExtraFieldsAndTheFile()
        {
            string image = Path.GetTempFileName();
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
            var page = new HousePostWebPage();
            page.AddField(new TextField("title", "标题"));
            // The dictionary holds extra text fields sent ahead of the file part.
            page.AddField(new FileTextField(new Dictionary<string, string> { { "atc_desc1", "客厅" } }, new HouseImage { LocalImage = image }, "attachment_1", "image/pjpeg"));
            // A field with no image still gets a part, with an empty filename and an empty body.
            page.AddField(new FileTextField(null, null, "attachment_2", "application/octet-stream"));
            string body = null;
            Send((helper, url) => helper.UploadImages(url, url, page, null, ref body));

            Assert.StartsWith("multipart/form-data; boundary=", this.contentType);
            // The boundary is read from the header because the helper generates it.
            string boundary = this.contentType.Substring(this.contentType.IndexOf('=') + 1);
            string sent = Gb2312.GetString(this.received);
            // Expected order: plain fields, then each file field's extra fields before its file
            // part, then the closing boundary. The filename is the file's name without its folder.
            string expected = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"title\"\r\n\r\n标题\r\n"
                + "--{0}\r\nContent-Disposition: form-data; name=\"atc_desc1\"\r\n\r\n客厅\r\n"
                + "--{0}\r\nContent-Disposition: form-data; name=\"attachment_1\"; filename=\"{1}\"\r\nContent-Type: image/pjpeg\r\n\r\n\u0001\u0002\u0003\r\n"
                + "--{0}\r\nContent-Disposition: form-data; name=\"attachment_2\"; filename=\"\"\r\nContent-Type: application/octet-stream\r\n\r\n\r\n"
                + "--{0}--\r\n", boundary, Path.GetFileName(image));
            Assert.Equal(expected, sent);
        }
    }
}

/*
 * Wraps HttpWebRequest for page loads, image downloads, url-encoded form posts and multipart
 * uploads, and all of them go through Send. Send shares one cookie jar across every request of an
 * instance, so cookies stored from one answer, such as a login, go out with later requests. Before
 * each request Send reads BrowseModel.Redirect, and after each answer it sets BrowseModel.Response
 * and Url. HtmEncoding both encodes outgoing form text and decodes answers, so it must be set
 * before the first post to a site that does not use UTF-8. Failures reach callers as null rather
 * than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using HouseClient;

namespace Openlab.Utils.Net
{
    /// <summary>
    /// The state of the last request: whether redirects are followed and the last answer.
    /// </summary>
    public class BrowseModel
    {
        public BrowseModel()
        {
            // Redirects are followed unless a caller turns this off; with it off, Response holds
            // the redirecting answer itself.
            this.Redirect = true;
        }

        public bool Redirect { get; set; }

        /// <summary>
        /// Send replaces this on every answer, including error statuses.
        /// </summary>
        public HttpWebResponse Response { get; internal set; }
    }

    /// <summary>
    /// A browser-like HTTP client with one cookie jar. Answers are decoded and form posts encoded
    /// in HtmEncoding.
    /// </summary>
    public class HttpHelper
    {
        /// <summary>
        /// Sent with every request unless a User-Agent entry in the headers given to Send replaces
        /// it.
        /// </summary>
        private const string UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; Trident/7.0; rv:11.0) like Gecko";

        /// <summary>
        /// This jar is shared by every request of this instance; SetCookie adds to it and
        /// FindCookie reads it.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();

        public HttpHelper()
        {
            this.BrowseModel = new BrowseModel();
            // UTF-8 is only the default; a site in another charset needs this changed before
            // posting, because form text is encoded with it too.
            this.HtmEncoding = Encoding.UTF8;
        }

        public Encoding HtmEncoding { get; set; }

        public BrowseModel BrowseModel { get; private set; }

        /// <summary>
        /// The final address of the last answer, after redirects.
        /// </summary>
        public string Url { get; private set; }

        public string DownloadString(string url)
        {
            return DownloadString(url, null);
        }

        public string DownloadString(string url, string referer)
        {
            var bytes = Send(url, referer, null, null, null);
            // A failed request gives null, not an empty string.
            return bytes == null ? null : this.HtmEncoding.GetString(bytes);
        }

        public Image GetImage(string url, string referer)
        {
            var bytes = Send(url, referer, null, null, null);
            // The MemoryStream is left undisposed because Image.FromStream needs its stream while
            // the image is in use; bytes that are not an image throw to the caller, since only
            // Send catches.
            return bytes == null ? null : Image.FromStream(new MemoryStream(bytes));
        }

        public void PostForm(string url, HousePostWebPage page, ref string body)
        {
            PostForm(url, null, page, null, ref body);
        }

        /// <summary>
        /// Posts the page's fields url-encoded; a field of TextFieldType.Text goes as its raw value.
        /// </summary>
        public void PostForm(string url, string referer, HousePostWebPage page, Dictionary<string, string> headers, ref string body)
        {
            // Unchecked fields are dropped. Name and value are encoded in HtmEncoding, and a null
            // value is sent as empty: fields a="1 2" and b=null give "a=1+2&b=". A Text field adds
            // its value raw between the ampersands.
            var parts = page.Fields.Where(f => f.Checked).Select(f => f.FieldType == TextFieldType.Text ? f.FieldValue
                : HttpUtility.UrlEncode(f.FieldName, this.HtmEncoding) + "=" + HttpUtility.UrlEncode(f.FieldValue ?? string.Empty, this.HtmEncoding));
            // With no checked field the body is an empty array, not null, so Send still makes a
            // POST with a zero length.
            var data = this.HtmEncoding.GetBytes(string.Join("&", parts));
            var bytes = Send(url, referer, headers, "application/x-www-form-urlencoded", data);
            body = bytes == null ? null : this.HtmEncoding.GetString(bytes);
        }

        /// <summary>
        /// Posts the page's fields as multipart/form-data; a FileTextField sends its extra fields
        /// and then the bytes of its image.
        /// </summary>
        public void UploadImages(string url, string referer, HousePostWebPage page, Dictionary<string, string> headers, ref string body)
        {
            // The boundary is 27 dashes and the tick count in hex. Delimiters in the body add a
            // further "--" in front of it, while the header carries it bare.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // The whole body is built in memory so that Send can set ContentLength before writing.
            var data = new MemoryStream();
            foreach (var field in page.Fields.Where(f => f.Checked))
            {
                var file = field as FileTextField;
                if (file == null)
                {
                    WritePart(data, boundary, field.FieldName, field.FieldValue);
                    continue;
                }
                // A file field's extra fields go out as plain parts just ahead of its file part.
                foreach (var extra in file.ExtraFields)
                {
                    WritePart(data, boundary, extra.Key, extra.Value);
                }
                // The filename is the field's value, which FileTextField sets by default to the
                // name of the image's local file, or empty when there is no image.
                Write(data, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
                    boundary, file.FieldName, file.FieldValue, file.ContentType));
                // Without an image, an empty file part is still sent.
                if (file.Image != null)
                {
                    // The whole file is read into memory; an unreadable path throws out of
                    // UploadImages, because only Send catches.
                    var bytes = File.ReadAllBytes(file.Image.LocalImage);
                    data.Write(bytes, 0, bytes.Length);
                }
                Write(data, "\r\n");
            }
            // The closing delimiter ends in "--" after the boundary.
            Write(data, "--" + boundary + "--\r\n");
            var answer = Send(url, referer, headers, "multipart/form-data; boundary=" + boundary, data.ToArray());
            body = answer == null ? null : this.HtmEncoding.GetString(answer);
        }

        public void SetCookie(string path, string domain, string name, string value)
        {
            // The Cookie constructor takes name, value, path and domain, which is not this
            // method's order of parameters.
            SetCookie(new Cookie(name, value, path, domain));
        }

        public void SetCookie(Cookie cookie)
        {
            this.cookies.Add(cookie);
        }

        public Cookie FindCookie(string url, string name)
        {
            // A url that is not absolute makes new Uri throw; a name the jar lacks for that
            // address gives null.
            return this.cookies.GetCookies(new Uri(url))[name];
        }

        /// <summary>
        /// Parses a Set-Cookie header as the host would store it.
        /// </summary>
        public CookieCollection GetCookiesFromReponseHeadEx(string setCookieHeader, string host)
        {
            // A separate container, so parsed cookies never enter this helper's jar.
            var container = new CookieContainer();
            var uri = new Uri("http://" + host + "/");
            if (!string.IsNullOrEmpty(setCookieHeader))
            {
                container.SetCookies(uri, setCookieHeader);
            }
            // Only cookies that match this root address are returned, so one set for a deeper path
            // or marked Secure is left out.
            return container.GetCookies(uri);
        }

        private void WritePart(Stream data, string boundary, string name, string value)
        {
            // The value is written unescaped, and a null value becomes an empty part.
            Write(data, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, name, value));
        }

        private void Write(Stream data, string text)
        {
            var bytes = this.HtmEncoding.GetBytes(text);
            data.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sends one request and returns the answer's bytes (an error status's too), or null when
        /// no answer came.
        /// </summary>
        private byte[] Send(string url, string referer, Dictionary<string, string> headers, string contentType, byte[] data)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.CookieContainer = this.cookies;
                request.AllowAutoRedirect = this.BrowseModel.Redirect;
                request.UserAgent = UserAgent;
                request.Referer = referer;
                request.Method = data == null ? "GET" : "POST";
                request.ContentType = contentType;
                // Content-Type and User-Agent cannot be set through Headers on HttpWebRequest, so
                // they go to their own properties. Other restricted names, such as Accept, make
                // the indexer throw, and the request then ends as null.
                foreach (var header in headers ?? new Dictionary<string, string>())
                {
                    if (header.Key == "Content-Type")
                    {
                        request.ContentType = header.Value;
                    }
                    else if (header.Key == "User-Agent")
                    {
                        request.UserAgent = header.Value;
                    }
                    else
                    {
                        request.Headers[header.Key] = header.Value;
                    }
                }
                if (data != null)
                {
                    // The length has to be set before the request stream is opened.
                    request.ContentLength = data.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                HttpWebResponse response;
                try
                {
                    // GetResponse throws a WebException for statuses such as 404 or 500; the
                    // answer inside it is read as if it had succeeded.
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex)
                {
                    response = ex.Response as HttpWebResponse;
                    if (response == null)
                    {
                        // With no answer at all, as on a timeout or a failed name lookup, the
                        // outer catch logs the error and returns null.
                        throw;
                    }
                }
                // The answer stays open so that its headers can be read after; its stream is closed.
                using (var stream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    this.BrowseModel.Response = response;
                    this.Url = response.ResponseUri.AbsoluteUri;
                    // The whole body is copied into memory before the stream is closed.
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("HttpHelper " + url + ": " + ex.Message);
                // Null is the only failure signal callers get, and the same null comes from any
                // exception in the steps above.
                return null;
            }
        }
    }
}

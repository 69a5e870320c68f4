// Stand-in for the five property sites (not the real sites): the HTTP server, its requests and
// what every site keeps (accounts, sessions by cookie, listings, uploads).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace SiteStub
{
    /// <summary>
    /// Serves every site through one HttpListener; a request goes to the site of its host, as it
    /// arrives through the proxy.
    /// </summary>
    public class StubServer
    {
        private readonly HttpListener listener = new HttpListener();

        public StubServer(string prefix, string user, string password)
        {
            this.listener.Prefixes.Add(prefix);
            this.Sites = new List<Site>
            {
                new Beihai365Site(user, password),
                new BeihaiDcSite(user, password),
                new GuiLinSite(user, password),
                new YljjfcSite(user, password),
                new ZupengSite(user, password)
            };
        }

        public List<Site> Sites { get; private set; }

        public T Site<T>() where T : Site
        {
            return this.Sites.OfType<T>().Single();
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                var context = this.listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var site = this.Sites.FirstOrDefault(s => s.Host == context.Request.Url.Host);
                if (site == null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close(Encoding.UTF8.GetBytes("unknown site"), false);
                    return;
                }
                if (site.Unreachable != null && site.Unreachable(context.Request))
                {
                    context.Response.Redirect("http://127.0.0.1:1/");
                    context.Response.Close();
                    return;
                }
                lock (site)
                {
                    site.Handle(new StubContext(site, context));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 500;
                context.Response.Close(Encoding.UTF8.GetBytes(ex.Message), false);
            }
        }
    }

    public class Session
    {
        public string Id;
        public bool LoggedIn;
        public string Code;
        public List<UploadedFile> Pending = new List<UploadedFile>();
    }

    public class UploadedFile
    {
        public string Field;
        public string FileName;
        public string ContentType;
        public byte[] Data;
        public string Target;
        public string Url;
    }

    /// <summary>
    /// A listing as the site stored it: the fields and files that were posted.
    /// </summary>
    public class Listing
    {
        public int Id;
        public string Kind;
        public NameValueCollection Fields;
        public List<UploadedFile> Files = new List<UploadedFile>();
        public bool Removed;

        public string this[string name]
        {
            get { return this.Fields[name]; }
        }
    }

    /// <summary>
    /// One site: its account, sessions, listings and uploads.
    /// </summary>
    public abstract class Site
    {
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        protected Site(string host, Encoding encoding, string user, string password)
        {
            this.Host = host;
            this.Encoding = encoding;
            this.UserName = user;
            this.Password = password;
            this.Listings = new List<Listing>();
            this.Uploads = new List<UploadedFile>();
        }

        public string Host { get; private set; }

        public Encoding Encoding { get; private set; }

        /// <summary>
        /// How the site's own pages encode query values; addresses typed by the client are UTF-8.
        /// </summary>
        public virtual Encoding QueryEncoding
        {
            get { return Encoding.UTF8; }
        }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public List<Listing> Listings { get; private set; }

        public List<UploadedFile> Uploads { get; private set; }

        public IEnumerable<Listing> Live
        {
            get { return this.Listings.Where(l => !l.Removed).Reverse(); }
        }

        public Session LastSession { get; private set; }

        /// <summary>
        /// Picks the requests that get no answer, as when the network fails: they are sent on to a
        /// port where nothing listens, so the client's connection fails. Null for none.
        /// </summary>
        public Func<HttpListenerRequest, bool> Unreachable { get; set; }

        public Session GetSession(string id)
        {
            Session session;
            if (id == null || !this.sessions.TryGetValue(id, out session))
            {
                session = new Session { Id = Guid.NewGuid().ToString("N") };
                this.sessions[session.Id] = session;
            }
            this.LastSession = session;
            return session;
        }

        /// <summary>
        /// Ends every session, as when the site's sessions time out.
        /// </summary>
        public void EndSessions()
        {
            foreach (var session in this.sessions.Values)
            {
                session.LoggedIn = false;
            }
        }

        public abstract void Handle(StubContext c);

        protected bool IsAccount(string user, string password)
        {
            return user == this.UserName && password == this.Password;
        }

        protected Listing Store(StubContext c, string kind)
        {
            var listing = new Listing { Id = this.Listings.Count + 1, Kind = kind, Fields = c.Form };
            listing.Files.AddRange(c.Files);
            this.Listings.Add(listing);
            return listing;
        }

        protected UploadedFile Upload(StubContext c, string target)
        {
            var file = c.Files.First();
            file.Target = target;
            file.Url = "http://" + this.Host + "/uploadfile/" + (this.Uploads.Count + 1) + Path.GetExtension(file.FileName);
            this.Uploads.Add(file);
            return file;
        }

        protected Listing Find(string id)
        {
            return this.Live.FirstOrDefault(l => l.Id.ToString() == id);
        }

        /// <summary>
        /// The page that shows a stored listing.
        /// </summary>
        protected string Show(Listing listing)
        {
            if (listing == null)
            {
                return Page("信息不存在或已删除");
            }
            var sb = new StringBuilder("<h1>" + listing.Id + "</h1><table>");
            foreach (string key in listing.Fields)
            {
                sb.Append("<tr><th>" + Html(key) + "</th><td>" + Html(listing.Fields[key]) + "</td></tr>");
            }
            foreach (var file in listing.Files)
            {
                sb.Append("<tr><th>" + Html(file.Field) + "</th><td>" + Html(file.FileName) + " (" + file.Data.Length + " bytes)</td></tr>");
            }
            return Page(sb.Append("</table>").ToString());
        }

        protected static string Html(string text)
        {
            return (text ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        protected string Page(string body)
        {
            return "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=" + this.Encoding.WebName + "\"></head><body>"
                + body + "</body></html>";
        }

        /// <summary>
        /// A form row: its label and its controls.
        /// </summary>
        protected static void Row(StringBuilder sb, string label, string controls)
        {
            sb.Append("<tr><th>" + label + "：</th><td>" + controls + "</td></tr>");
        }

        protected static string Options(IEnumerable<string> texts)
        {
            return string.Concat(texts.Select(t => "<option value=\"" + Html(t) + "\">" + Html(t) + "</option>"));
        }

        protected static string Boxes(string type, string name, IEnumerable<string> texts)
        {
            return string.Concat(texts.Select((t, i) => "<input type=\"" + type + "\" name=\"" + name + "\" value=\"" + (i + 1) + "\">" + Html(t) + " "));
        }
    }

    /// <summary>
    /// One request: its query and form decoded in the site's encoding, its files and session.
    /// </summary>
    public class StubContext
    {
        private const string Cookie = "sid";

        private readonly HttpListenerContext context;

        private readonly Site site;

        public StubContext(Site site, HttpListenerContext context)
        {
            this.site = site;
            this.context = context;
            var request = context.Request;
            this.Path = request.Url.AbsolutePath;
            this.Query = HttpUtility.ParseQueryString(request.Url.Query, site.QueryEncoding);
            this.Form = new NameValueCollection();
            this.Files = new List<UploadedFile>();
            var cookie = request.Cookies[Cookie];
            this.Session = site.GetSession(cookie == null ? null : cookie.Value);
            if (cookie == null || cookie.Value != this.Session.Id)
            {
                SetSessionCookie();
            }
            this.IsPost = request.HttpMethod == "POST";
            if (!this.IsPost)
            {
                return;
            }
            var buffer = new MemoryStream();
            request.InputStream.CopyTo(buffer);
            var body = buffer.ToArray();
            string type = request.ContentType ?? string.Empty;
            if (type.StartsWith("multipart/form-data"))
            {
                ReadMultipart(body, "--" + type.Substring(type.IndexOf("boundary=") + 9));
            }
            else
            {
                this.Form = HttpUtility.ParseQueryString(site.Encoding.GetString(body), site.Encoding);
            }
        }

        public string Path { get; private set; }

        public NameValueCollection Query { get; private set; }

        public NameValueCollection Form { get; private set; }

        public List<UploadedFile> Files { get; private set; }

        public Session Session { get; private set; }

        public bool IsPost { get; private set; }

        public void SetSessionCookie()
        {
            this.context.Response.AppendHeader("Set-Cookie", Cookie + "=" + this.Session.Id + "; path=/");
        }

        public void Write(string text)
        {
            Write(this.site.Encoding.GetBytes(text), "text/html; charset=" + this.site.Encoding.WebName);
        }

        public void Write(byte[] data, string contentType)
        {
            this.context.Response.ContentType = contentType;
            this.context.Response.Close(data, false);
        }

        public void NotFound()
        {
            this.context.Response.StatusCode = 404;
            Write("<html><body>404 Not Found</body></html>");
        }

        private void ReadMultipart(byte[] body, string boundary)
        {
            var encoding = this.site.Encoding;
            var bytes = Encoding.GetEncoding("iso-8859-1");
            string text = bytes.GetString(body);
            foreach (var part in text.Split(new[] { boundary }, StringSplitOptions.None).Skip(1))
            {
                int split = part.IndexOf("\r\n\r\n");
                if (split < 0)
                {
                    continue;
                }
                string head = encoding.GetString(bytes.GetBytes(part.Substring(0, split)));
                var content = bytes.GetBytes(part.Substring(split + 4, part.Length - split - 6));
                string name = Attribute(head, "name");
                string fileName = Attribute(head, "filename");
                if (fileName == null)
                {
                    this.Form.Add(name, encoding.GetString(content));
                }
                else if (fileName.Length > 0)
                {
                    int type = head.IndexOf("Content-Type:");
                    this.Files.Add(new UploadedFile
                    {
                        Field = name,
                        FileName = fileName,
                        ContentType = type < 0 ? null : head.Substring(type + 13).Trim(),
                        Data = content
                    });
                }
            }
        }

        private static string Attribute(string head, string name)
        {
            string marker = " " + name + "=\"";
            int start = head.IndexOf(marker);
            if (start < 0)
            {
                return null;
            }
            start += marker.Length;
            return head.Substring(start, head.IndexOf('"', start) - start);
        }
    }
}

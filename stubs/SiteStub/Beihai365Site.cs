// Stand-in for www.beihai365.com (not the real site): a forum whose boards take house listings.
using System;
using System.Text;
using System.Web;

namespace SiteStub
{
    public class Beihai365Site : Site
    {
        public Beihai365Site(string user, string password)
            : base("www.beihai365.com", Encoding.GetEncoding("gb2312"), user, password)
        {
        }

        public override void Handle(StubContext c)
        {
            switch (c.Path)
            {
                case "/login.php":
                    Login(c);
                    break;
                case "/index.php":
                    c.Write(Page(c.Session.LoggedIn ? "欢迎回来，" + Html(this.UserName) : "北海365论坛"));
                    break;
                case "/post1.php":
                    Post(c);
                    break;
                case "/read.php":
                    c.Write(Show(Find(c.Query["tid"])).Replace("</body>", "<script>var verifyhash = '" + Verify(c) + "';</script></body>"));
                    break;
                case "/postdel.php":
                    Delete(c);
                    break;
                default:
                    c.NotFound();
                    break;
            }
        }

        private void Login(StubContext c)
        {
            if (!c.IsPost)
            {
                c.Write(Page("<form name=\"login\" action=\"login.php\" method=\"post\">用户名<input name=\"pwuser\"> 密码<input type=\"password\" name=\"pwpwd\">"
                    + "<input type=\"hidden\" name=\"step\" value=\"2\"><input type=\"submit\" name=\"submit\" value=\"登录\"></form>"));
            }
            else if (IsAccount(c.Form["pwuser"], c.Form["pwpwd"]))
            {
                c.Session.LoggedIn = true;
                c.Write(Page("<meta http-equiv='refresh' content='0;url=http://www.beihai365.com/index.php'>登录成功"));
            }
            else
            {
                string error = HttpUtility.UrlEncode("用户名或密码错误，请重新登录", this.Encoding);
                c.Write(Page("<meta http-equiv='refresh' content='0;url=http://www.beihai365.com/login.php?error_show=" + error + "'>"));
            }
        }

        private void Post(StubContext c)
        {
            if (!c.Session.LoggedIn)
            {
                c.Write(Page("<script>alert(\"您还没有登录，请先登录\");</script>"));
                return;
            }
            string fid = c.Query["fid"];
            if (!c.IsPost)
            {
                c.Session.Code = Guid.NewGuid().ToString("N").Substring(0, 8);
                c.Write(Page("<form action=\"search.php\"><input name=\"keyword\"></form>"
                    + "<h2>发表帖子</h2><form name=\"FORM\" action=\"post1.php?fid=" + fid + "\" method=\"post\" enctype=\"multipart/form-data\">"
                    + "标题<input name=\"atc_title\"> 类别<select name=\"p_type\"><option value=\"0\">请选择</option></select>"
                    + "<input type=\"hidden\" name=\"p_sub_type\" value=\"0\"><textarea name=\"atc_content\"></textarea>"
                    + "<input type=\"hidden\" name=\"_hexie\" value=\"\"><input type=\"hidden\" name=\"step\" value=\"2\">"
                    + "<input type=\"submit\" name=\"Submit\" value=\"发 表\"></form>"
                    + "<script>document.FORM._hexie.value='" + c.Session.Code + "';</script>"));
                return;
            }
            string title = c.Form["atc_title"] ?? string.Empty;
            string message = c.Form["_hexie"] != c.Session.Code ? "非法提交，请刷新页面后重试"
                : title.Substring(title.IndexOf('：') + 1).Trim().Length == 0 ? "标题不能为空" : null;
            if (message != null)
            {
                c.Write(Page("<span class=\"f14\">" + message + "</span>"));
                return;
            }
            var listing = Store(c, fid);
            c.Write(Page("<meta http-equiv='refresh' content='0;url=read.php?tid=" + listing.Id + "'>发帖成功"));
        }

        private void Delete(StubContext c)
        {
            var listing = Find(c.Query["tid"]);
            bool removed = c.Session.LoggedIn && listing != null && listing.Kind == c.Query["fid"] && c.Query["verify"] == Verify(c);
            if (removed)
            {
                listing.Removed = true;
            }
            c.Write(Page(removed ? "删除成功" : "<span class=\"f14\">帖子不存在或没有权限</span>"));
        }

        /// <summary>
        /// The session's token that a take-down must carry; a listing's page shows it in a script.
        /// </summary>
        private static string Verify(StubContext c)
        {
            return c.Session.Id.Substring(0, 8);
        }
    }
}

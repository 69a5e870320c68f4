// Stand-in for 2shou.guilinlife.com (not the real site): a classifieds site with estates,
// picture uploads and sale (catid 8), shared rent (11), rent (7), office (12) and other (13) boards.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SiteStub
{
    public class GuiLinSite : Site
    {
        private static readonly string[] Districts = { "秀峰区", "叠彩区", "象山区", "七星区", "雁山区" };

        private const string AuthKey = "6d1f0a9c";

        public GuiLinSite(string user, string password)
            : base("2shou.guilinlife.com", Encoding.GetEncoding("gb2312"), user, password)
        {
            this.Estates = new List<string[]> { new[] { "1", "漓江花园", "3", "象山区文昌路1号" }, new[] { "2", "七星花园", "4", "七星路2号" } };
        }

        /// <summary>
        /// The estates: id, name, district id and address.
        /// </summary>
        public List<string[]> Estates { get; private set; }

        public override Encoding QueryEncoding
        {
            get { return this.Encoding; }
        }

        public override void Handle(StubContext c)
        {
            string action = c.Query["m"] + "/" + c.Query["a"];
            if (action == "member/login")
            {
                Login(c);
            }
            else if (action == "content/show")
            {
                c.Write(Show(Find(c.Query["id"])));
            }
            else if (!c.Session.LoggedIn)
            {
                c.Write(Page("<div class=\"content guery\">您的登录已超时，请重新登录</div>"));
            }
            else if (action == "member/loginsp")
            {
                c.Write(Page("登录成功"));
            }
            else if (action == "member/publish")
            {
                Publish(c);
            }
            else if (action == "member/infomanage")
            {
                c.Write(Page(string.Concat(this.Live.Select(l => "<a href=\"index.php?m=content&amp;c=index&amp;a=show&amp;catid=" + l.Kind + "&amp;id=" + l.Id + "\">" + Html(l["info[title]"]) + "</a><br>"))));
            }
            else if (action == "member/openc")
            {
                var listing = Find(c.Query["id"]);
                if (listing != null)
                {
                    listing.Removed = true;
                }
                c.Write(Page(listing != null ? "操作成功" : "<p class=\"err\">信息不存在</p>"));
            }
            else if (action == "house/communitylist")
            {
                Communities(c);
            }
            else if (action == "house/addcommunity")
            {
                this.Estates.Add(new[] { (this.Estates.Count + 1).ToString(), c.Query["info[lpname]"], c.Query["info[areacity]"], c.Query["info[address]"] });
                c.Write(Page("<a href=\"index.php?m=house&amp;c=house&amp;a=communitylist&amp;communityid=" + this.Estates.Count + "&amp;\">添加成功</a>"));
            }
            else if (action == "attachment/swfupload" && c.IsPost)
            {
                var file = c.Form["swf_auth_key"] == AuthKey ? Upload(c, "pics") : null;
                c.Write(file == null ? "0,上传失败" : this.Uploads.Count + "," + file.Url + "," + file.FileName);
            }
            else if (action == "attachment/swfupload")
            {
                c.Write(Page("<script>var swfu = new SWFUpload({upload_url:'index.php?m=attachment&c=attachments&a=swfupload&dosubmit=1',"
                    + "post_params:{\"PHPSESSID\":\"" + c.Session.Id + "\",\"swf_auth_key\":\"" + AuthKey + "\",\"isadmin\":\"0\"},file_size_limit:2048});</script>"));
            }
            else
            {
                c.NotFound();
            }
        }

        private void Login(StubContext c)
        {
            if (!c.IsPost)
            {
                c.Write(Page("<form action=\"index.php?m=member&amp;c=index&amp;a=login\" method=\"post\">用户名<input name=\"username\"> 密码<input type=\"password\" name=\"password\">"
                    + "<input type=\"submit\" name=\"dosubmit\" value=\"登录\"></form>"));
            }
            else if (IsAccount(c.Form["username"], c.Form["password"]))
            {
                c.Session.LoggedIn = true;
                c.SetSessionCookie();
                c.Write(Page("登录成功<script>location.href='index.php?m=member&c=index&a=loginsp';</script>"));
            }
            else
            {
                c.Write(Page("<p class=\"err\">用户名或密码错误</p>"));
            }
        }

        private void Communities(StubContext c)
        {
            string keywords = c.Query["keywords"];
            if (keywords == null)
            {
                c.Write(Page("<form action=\"index.php\"><input name=\"keywords\"></form><form action=\"index.php?m=house&amp;c=house&amp;a=addcommunity\">"
                    + "小区名称<input name=\"info[lpname]\"> 城区<select name=\"info[areacity]\">"
                    + string.Concat(Districts.Select((d, i) => "<option value=\"" + (i + 1) + "\">" + d + "</option>"))
                    + "</select> 地址<input name=\"info[address]\"><input type=\"submit\" name=\"addsubmit\" value=\"提交\"></form>"));
                return;
            }
            c.Write(Page("<table id=\"communitylist\">" + string.Concat(this.Estates.Where(e => e[1].Contains(keywords)).Select(e =>
                "<tr onclick=\"select_community('" + e[0] + "','" + Html(e[1]) + "'," + e[0] + "," + e[2] + ",'" + Html(e[3]) + "')\"><td>" + Html(e[1]) + "</td></tr>"))
                + "</table>"));
        }

        private void Publish(StubContext c)
        {
            if (c.IsPost)
            {
                if (string.IsNullOrEmpty(c.Form["info[title]"]))
                {
                    c.Write(Page("<p class=\"err\">标题不能为空</p>"));
                    return;
                }
                Store(c, c.Form["info[catid]"]);
                c.Write(Page("发布成功"));
                return;
            }
            string catid = c.Query["catid"];
            bool sale = catid == "8";
            var sb = new StringBuilder("<form action=\"index.php?m=member&amp;c=content&amp;a=publish\" method=\"post\">"
                + "<input type=\"hidden\" name=\"info[catid]\" value=\"" + catid + "\"><table>");
            Row(sb, "交易类型", "<select name=\"info[jiaoyi]\"><option value=\"0\">请选择</option><option value=\"1\">出售</option><option value=\"2\">出租</option></select>");
            Row(sb, "标题", "<input name=\"info[title]\">");
            if (sale)
            {
                Row(sb, "售价", "<input name=\"info[price]\">万元");
            }
            else if (catid == "7" || catid == "11")
            {
                Row(sb, "租金", "<input name=\"info[price]\">元/月 <select name=\"info[fukuan]\">" + Options(new[] { "面议", "押一付一", "押一付三", "押二付一" }) + "</select>");
            }
            else
            {
                Row(sb, "价格", "<input name=\"info[price]\">元");
            }
            Row(sb, "户型", "<select name=\"info[shi]\">" + Options(new[] { "1", "2", "3", "4", "5" }) + "</select>室<select name=\"info[ting]\">" + Options(new[] { "0", "1", "2", "3" })
                + "</select>厅<select name=\"info[wei]\">" + Options(new[] { "0", "1", "2", "3" }) + "</select>卫 第<input name=\"info[louceng]\">层 共<input name=\"info[zonglouceng]\">层");
            Row(sb, "面积", "<input name=\"info[mianji]\">平米");
            Row(sb, "年代", "<input name=\"info[niandai]\">年");
            Row(sb, "房源描述", "<textarea name=\"info[content]\"></textarea>");
            Row(sb, "房屋配置", Boxes("checkbox", "info[peizhi][]", new[] { "床", "衣柜", "空调", "热水器", "宽带", "电视", "冰箱", "洗衣机" }));
            Row(sb, "有效期", "<select name=\"info[youxiaoqi]\"><option value=\"7\">一周</option><option value=\"16\">半个月</option><option value=\"30\">一个月</option></select>");
            Row(sb, "联系人", "<input name=\"info[lianxiren]\">");
            Row(sb, "房屋相关", "<select name=\"info[chanquan]\">" + Options(new[] { "个人产权", "单位产权" }) + "</select><select name=\"info[leixing]\">" + Options(new[] { "普通住宅", "别墅", "写字楼", "商铺", "其它" })
                + "</select><select name=\"info[zhuangxiu]\">" + Options(new[] { "毛坯", "简装", "中装", "精装", "豪装" }) + "</select><select name=\"info[chaoxiang]\">" + Options(new[] { "东", "南", "西", "北", "南北" }) + "</select>");
            Row(sb, "电话", "<input name=\"info[tel]\">");
            Row(sb, "图片", "<a href=\"javascript:;\" onclick=\"flashupload('upload','附件上传','pics',submit_images,'10,jpg|jpeg|gif|png,1','content','" + catid + "','" + AuthKey + "')\">上传图片</a>");
            c.Write(Page(sb.Append("</table><input type=\"submit\" name=\"dosubmit\" value=\"发布\"></form>").ToString()));
        }
    }
}

// Stand-in for www.yljjfc.com (not the real site): member login, estates, picture uploads, and
// sale and rent listings.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SiteStub
{
    public class YljjfcSite : Site
    {
        public YljjfcSite(string user, string password)
            : base("www.yljjfc.com", Encoding.GetEncoding("gb2312"), user, password)
        {
            this.Estates = new List<string[]> { new[] { "玉林花园", "1", "玉州区人民东路1号" } };
        }

        /// <summary>
        /// The estates: name, id and address.
        /// </summary>
        public List<string[]> Estates { get; private set; }

        public override void Handle(StubContext c)
        {
            if (c.Path == "/login/login.php")
            {
                Login(c);
            }
            else if (c.Path.EndsWith(".html"))
            {
                c.Write(Show(Find(c.Path.Substring(c.Path.LastIndexOf('-') + 1).Replace(".html", string.Empty))));
            }
            else if (!c.Session.LoggedIn)
            {
                c.Write(Page("<script>alert(\"您还没有登录，请先登录\");location=\"/login/login.php\";</script>"));
            }
            else if (c.Path == "/member/houseSale.php" || c.Path == "/member/houseRent.php")
            {
                House(c, c.Path.Contains("Sale") ? "sale" : "rent");
            }
            else if (c.Path == "/member/manageSale.php" || c.Path == "/member/manageRent.php")
            {
                string kind = c.Path.Contains("Sale") ? "sale" : "rent";
                c.Write(Page("<form action=\"manage.php\"><input name=\"q\"></form><form name=\"list\">"
                    + string.Concat(this.Live.Where(l => l.Kind == kind).Select(l => "<a href=\"/" + kind + "/house-" + l.Id + ".html\">" + Html(l["house_title"]) + "</a><br>"))
                    + "</form>"));
            }
            else if (c.Path == "/member/ajax.php" && c.Query["action"] == "getBoroughList")
            {
                c.Write(string.Concat(this.Estates.Where(e => e[0].Contains(c.Query["q"])).Select(e => string.Join("|", e) + "\n")));
            }
            else if (c.Path == "/member/ajax.php" && c.Query["action"] == "saveBorough" && !string.IsNullOrEmpty(c.Form["borough_name"]))
            {
                this.Estates.Add(new[] { c.Form["borough_name"], (this.Estates.Count + 1).ToString(), c.Form["borough_address"], c.Form["cityarea_id"], c.Form["borough_type"] });
                c.Write(this.Estates.Count + "|" + c.Form["borough_name"]);
            }
            else if (c.Path == "/member/addBorough.php")
            {
                c.Write(Page("<form id=\"addBorough\">小区名称<input name=\"borough_name\"> 区域<select name=\"addBoroughCityarea\">"
                    + string.Concat(new[] { "玉州区", "福绵区", "北流市", "容县", "陆川县", "博白县", "兴业县" }.Select((d, i) => "<option value=\"" + (i + 1) + "\">" + d + "</option>"))
                    + "</select><input type=\"hidden\" name=\"cityarea_id\"> 地址<input name=\"borough_address\"> 物业类型<select name=\"addBoroughType\">"
                    + string.Concat(new[] { "普通住宅", "别墅", "写字楼", "商铺" }.Select((d, i) => "<option value=\"" + (i + 1) + "\">" + d + "</option>"))
                    + "</select><input type=\"hidden\" name=\"borough_type\"></form>"));
            }
            else if (c.Path == "/upload.php" && c.IsPost && c.Files.Count > 0)
            {
                var file = Upload(c, c.Query["to"]);
                c.Write("<script>parentForm.setPicture('" + file.Url + "','" + file.FileName + "','" + file.Url.Replace("/uploadfile/", "/uploadfile/thumb_") + "');</script>");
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
                c.Write(Page("<form action=\"login.php\" method=\"post\">用户名<input name=\"username\"> 密码<input type=\"password\" name=\"passwd\">"
                    + "<input type=\"hidden\" name=\"action\" value=\"login\"><input type=\"image\" name=\"submit\" src=\"/images/login.gif\"></form>"));
            }
            else if (c.Form["action"] == "login" && IsAccount(c.Form["username"], c.Form["passwd"]))
            {
                c.Session.LoggedIn = true;
                c.Write(Page("<script>location=\"/member/index.php\";</script>"));
            }
            else
            {
                c.Write(Page("<div class=\"reg_b123\">用户名或密码错误</div>"));
            }
        }

        private void House(StubContext c, string kind)
        {
            if (c.IsPost)
            {
                if (string.IsNullOrEmpty(c.Form["house_title"]))
                {
                    c.Write(Page("<script>alert(\"房源标题不能为空\");history.back();</script>"));
                    return;
                }
                Store(c, kind);
                c.Write(Page("<script>alert(\"发布成功\");window.location=\"" + (kind == "sale" ? "manageSale.php" : "manageRent.php") + "\";</script>"));
                return;
            }
            var numbers = Enumerable.Range(0, 7).Select(i => i.ToString()).ToArray();
            var sb = new StringBuilder("<form action=\"?action=save\" method=\"post\"><table>");
            Row(sb, "房源标题", "<input name=\"house_title\">");
            Row(sb, "房屋类型", Boxes("radio", "house_type", new[] { "普通住宅", "别墅", "写字楼", "商铺", "厂房" }));
            Row(sb, "小区名称", "<input name=\"borough_name\"><input type=\"hidden\" name=\"borough_id\">");
            Row(sb, "产权", "<select name=\"house_right\">" + Options(new[] { "商品房", "经济适用房", "房改房", "集资房", "其它" }) + "</select>");
            Row(sb, "楼层", "第<input name=\"house_floor\">层 共<input name=\"house_topfloor\">层");
            Row(sb, "户型", string.Concat(new[] { "house_room", "house_hall", "house_toilet", "house_veranda" }.Select(n => "<select name=\"" + n + "\">" + Options(numbers) + "</select>")));
            if (kind == "sale")
            {
                Row(sb, "总价", "<input name=\"house_price\">万元");
            }
            else
            {
                Row(sb, "租金", "<input name=\"house_price\">元/月");
                Row(sb, "付款方式", "<select name=\"house_deposit\">" + Options(new[] { "付一押一", "付三押一", "付六押一", "付一押二", "面议" }) + "</select>");
            }
            Row(sb, "建筑面积", "<input name=\"house_totalarea\">平方米");
            Row(sb, "房龄", "<select name=\"house_age\">" + Options(Enumerable.Range(1980, 47).Reverse().Select(y => y.ToString())) + "</select>");
            Row(sb, "装修情况", Boxes("radio", "house_fitment", new[] { "毛坯", "简装", "中装", "精装", "豪装" }));
            Row(sb, "房源描述", "<input name=\"house_desc\">");
            Row(sb, "朝向", Boxes("radio", "house_toward", new[] { "东", "南", "西", "北", "南北", "东南" }));
            Row(sb, "房源特色", Boxes("checkbox", "house_feature[]", new[] { "房东急售", "交通便利", "家电齐全", "学区房" }));
            Row(sb, "小区配套", Boxes("checkbox", "borough_support[]", new[] { "空调", "热水器", "宽带", "电视", "冰箱", "洗衣机", "车位" }));
            c.Write(Page(sb.Append("</table><input type=\"submit\" name=\"submit\" value=\"发布\"></form>").ToString()));
        }
    }
}

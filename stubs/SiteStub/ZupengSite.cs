// Stand-in for my.zp365.com (not the real site): an ASP.NET member centre whose sale and rent
// forms post back to switch the city or the property type.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SiteStub
{
    public class ZupengSite : Site
    {
        private const string Prefix = "ctl00$ContentPlaceHolder1$";

        private static readonly string[] Cities = { "南宁", "柳州", "桂林", "北京" };

        private static readonly string[] Types = { "普通住宅", "别墅", "写字楼", "商铺" };

        /// <summary>
        /// Areas by parent id: a city's districts under "&lt;site id&gt;|", a district's parts under its id.
        /// </summary>
        private static readonly Dictionary<string, string[]> Areas = new Dictionary<string, string[]>
        {
            { "1|", new[] { "101", "青秀区", "102", "兴宁区", "103", "西乡塘区" } },
            { "3|", new[] { "301", "秀峰区", "302", "七星区" } },
            { "101", new[] { "10101", "南湖", "10102", "凤岭" } },
            { "102", new[] { "10201", "朝阳" } },
            { "103", new[] { "10301", "北湖" } },
            { "301", new[] { "30101", "乐群" } },
            { "302", new[] { "30201", "七星路" } }
        };

        public ZupengSite(string user, string password)
            : base("my.zp365.com", Encoding.UTF8, user, password)
        {
            this.Estates = new List<string[]> { new[] { "1", "青秀山庄", "青秀区金湖路1号", "501" }, new[] { "3", "漓江花园", "象山区文昌路1号", "502" } };
        }

        /// <summary>
        /// The estates: site id, name, address and id.
        /// </summary>
        public List<string[]> Estates { get; private set; }

        public override void Handle(StubContext c)
        {
            string kind = c.Path.Contains("Rent") ? "rent" : "sale";
            if (c.Path == "/login/login.aspx")
            {
                Login(c);
            }
            else if (c.Path == "/newesf/ShowHouse.aspx")
            {
                c.Write(Show(Find(c.Query["saleid"] ?? c.Query["rentid"])));
            }
            else if (c.Path == "/newesf/HouseList.ashx")
            {
                var estates = this.Estates.Where(e => e[0] == c.Query["websiteId"] && e[1].Contains(c.Query["q"]));
                c.Write(Encoding.GetEncoding("gb2312").GetBytes(string.Concat(estates.Select(e => e[1] + "," + e[2] + "," + e[3] + "\n"))), "text/plain; charset=gb2312");
            }
            else if (c.Path == "/newesf/servers/server.ashx" && c.Query["fn"] == "GetAreas")
            {
                string[] areas;
                Areas.TryGetValue(c.Query["pid"] ?? string.Empty, out areas);
                c.Write(string.Concat((areas ?? new string[0]).Where((a, i) => i % 2 == 0).Select((id, i) => "<option value=\"" + id + "\">" + areas[i * 2 + 1] + "</option>")));
            }
            else if (!c.Session.LoggedIn)
            {
                c.Write(Page("<script>$.dialog({title:'提示',content:'请先登录住朋网',lock:true});</script>"));
            }
            else if (c.Path == "/newesf/servers/up_pic.ashx" && c.Files.Count > 0)
            {
                var file = Upload(c, c.Form["ImageTypeID"] == "1" ? "户型图" : "室内图");
                c.Session.Pending.Add(file);
                c.Write("<img src=\"" + file.Url + "\">");
            }
            else if (c.Path == "/newesf/SellHouse.aspx" || c.Path == "/newesf/RentHouse.aspx")
            {
                House(c, kind);
            }
            else if (c.Path == "/newesf/myStoreHouse.aspx" || c.Path == "/newesf/myStoreHouseRent.aspx")
            {
                string id = kind == "sale" ? "saleid" : "rentid";
                c.Write(Page(string.Concat(this.Live.Where(l => l.Kind == kind).Select(l => "<a href=\"ShowHouse.aspx?" + id + "=" + l.Id + "\">" + Html(l[Prefix + "Title"]) + "</a><br>"))));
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
                c.Write(Page("<form name=\"aspnetForm\" method=\"post\" action=\"login.aspx\"><input type=\"hidden\" name=\"__VIEWSTATE\" value=\"dDwtMTA7Oz4=\"><ul>"
                    + "<li>登录名：<input name=\"ctl00$Con$u_Name\"></li><li>登录密码：<input type=\"password\" name=\"ctl00$Con$u_Pass\"></li>"
                    + "<li><input type=\"image\" name=\"ctl00$ContentPage$ImageButtonOwner1\" src=\"/images/login.gif\"></li></ul></form>"));
            }
            else if (IsAccount(c.Form["ctl00$Con$u_Name"], c.Form["ctl00$Con$u_Pass"]))
            {
                c.Session.LoggedIn = true;
                c.Write(Page("成功登录<script>var notice = encodeURI('http://my.zp365.com/mainpage.aspx');</script>"));
            }
            else
            {
                c.Write(Page("<script>altbox('用户名或密码错误');</script>"));
            }
        }

        private void House(StubContext c, string kind)
        {
            if (c.IsPost && string.IsNullOrEmpty(c.Form["__EVENTTARGET"]))
            {
                if (string.IsNullOrEmpty(c.Form[Prefix + "Title"]))
                {
                    c.Write(Page("<script>alert('房源标题不能为空');</script>"));
                    return;
                }
                Store(c, kind).Files.AddRange(c.Session.Pending);
                c.Session.Pending.Clear();
                c.Write(Page("<script>alert('发布成功');location='" + (kind == "sale" ? "myStoreHouse.aspx" : "myStoreHouseRent.aspx") + "';</script>"));
                return;
            }
            string site = c.Form[Prefix + "webSite"] ?? "1";
            string type = c.Form[Prefix + "HouseType"] ?? Types[0];
            bool residential = type == Types[0] || type == Types[1];
            var sb = new StringBuilder("<script>function init(){document.getElementById(\"ctl00_ContentPlaceHolder1_Room\").focus();}</script>"
                + "<form name=\"aspnetForm\" method=\"post\" action=\"" + c.Path.Substring(8) + "\"><input type=\"hidden\" name=\"__EVENTTARGET\" value=\"\">"
                + Hidden("hfCommunityID") + Hidden("Hidden_ImgUrl") + "<table>");
            Row(sb, "站点", "<select name=\"" + Prefix + "webSite\">" + string.Concat(Cities.Select((n, i) => "<option value=\"" + (i + 1) + "\"" + (site == (i + 1).ToString() ? " selected" : string.Empty) + ">" + n + "</option>")) + "</select>");
            Row(sb, "房源类型", "<select name=\"" + Prefix + "HouseType\">" + string.Concat(Types.Select(t => "<option" + (t == type ? " selected" : string.Empty) + ">" + t + "</option>")) + "</select>");
            Row(sb, "小区名称", Input("CommunityName"));
            Row(sb, "区域", Hidden("HidArea") + "<select id=\"AreaRoot\"></select><select id=\"AreaCity\"></select>");
            Row(sb, "地址", Input("Address"));
            if (residential)
            {
                Row(sb, "户型", Input("Room") + "室" + Input("Parlor") + "厅" + Input("Toilet") + "卫" + Input("Kitchen") + "厨" + Input("Balcony") + "阳台");
            }
            Row(sb, "建筑面积", Input("Area") + "平方米");
            Row(sb, kind == "sale" ? "售价" : "租金", Input("Price") + (kind == "sale" ? "万元" : "元/月") + " <input type=\"checkbox\" name=\"" + Prefix + "Negotiable\" checked>面议");
            if (kind == "sale")
            {
                Row(sb, "单价", Input("UnitPrice") + "元/平方米");
            }
            if (!residential)
            {
                Row(sb, "物业费", Input("PropFee") + "元/平方米·月");
            }
            Row(sb, "楼层", "第" + Input("Floor") + "层 共" + Input("TotalFloor") + "层");
            Row(sb, "房屋情况", Select("Orientation", "东", "南", "西", "北", "南北") + Select("Fitment", "毛坯", "简装", "中装", "精装", "豪装")
                + (kind == "sale" ? Select("PropertyRight", "商品房", "经济适用房") + Select("Tax", "收前", "收后") : string.Empty));
            Row(sb, "建筑年代", Input("Ear"));
            Row(sb, "房源标题", Input("Title"));
            Row(sb, "房源描述", "<textarea name=\"" + Prefix + "Content\"></textarea>");
            Row(sb, "房屋配套", Boxes("checkbox", Prefix + "Facility", new[] { "空调", "热水器", "宽带", "电视", "冰箱", "洗衣机" }));
            Row(sb, "房源特色", Boxes("checkbox", Prefix + "Feature", new[] { "环境优雅", "交通便利", "价格低廉", "升值潜力", "学区房", "地铁沿线" }));
            Row(sb, "房源关键词", Input("Keywords"));
            sb.Append("<tr><td><input type=\"checkbox\" name=\"protocol\" value=\"protocol\">我已阅读并同意发布协议</td></tr></table>"
                + "<input type=\"image\" name=\"" + Prefix + "bt_issue\" src=\"/images/issue.gif\"></form>"
                + "<script>$('#file_upload').uploadify({uploader: 'servers/up_pic.ashx', formData: {\"WebsiteID\": '" + site + "', \"UID\": '" + c.Session.Id
                + "', \"SaleID\": '-1', \"DataTable\": '1', \"fileKey\": 'Filedata', \"ToTable\": '0'}});</script>");
            c.Write(Page(sb.ToString()));
        }

        private static string Input(string name)
        {
            return "<input name=\"" + Prefix + name + "\">";
        }

        private static string Hidden(string name)
        {
            return "<input type=\"hidden\" name=\"" + Prefix + name + "\" value=\"\">";
        }

        private static string Select(string name, params string[] texts)
        {
            return "<select name=\"" + Prefix + name + "\">" + Options(texts) + "</select>";
        }
    }
}

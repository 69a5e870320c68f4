// Stand-in for www.beihaidc.com (not the real site): member login with a picture captcha, and
// sale (catid 38) and rent (catid 41) listings.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace SiteStub
{
    public class BeihaiDcSite : Site
    {
        private static readonly string[] Segments = { "1111110", "0110000", "1101101", "1111001", "0110011", "1011011", "1011111", "1110000", "1111111", "1111011" };

        private readonly Random random = new Random();

        public BeihaiDcSite(string user, string password)
            : base("www.beihaidc.com", Encoding.GetEncoding("gb2312"), user, password)
        {
        }

        public override void Handle(StubContext c)
        {
            if (c.Path == "/member/login.php")
            {
                Login(c);
            }
            else if (c.Path == "/checkcode.php")
            {
                c.Session.Code = this.random.Next(1000, 10000).ToString();
                c.Write(Draw(c.Session.Code), "image/png");
            }
            else if (c.Path.StartsWith("/house/"))
            {
                c.Write(Show(Find(c.Path.Substring(7).Replace(".html", string.Empty))));
            }
            else if (c.Path != "/manage.php")
            {
                c.NotFound();
            }
            else if (!c.Session.LoggedIn)
            {
                c.Write(Page("<h2>请先登录</h2>"));
            }
            else if (c.Query["action"] == "add")
            {
                Add(c, c.Query["catid"]);
            }
            else if (c.Query["action"] == "manage")
            {
                c.Write(Page("<form action=\"manage.php\"><input name=\"q\"></form><form name=\"myform\">"
                    + string.Concat(this.Live.Where(l => l.Kind == c.Query["catid"]).Select(l => "<a href=\"/house/" + l.Id + ".html\">" + Html(l["info[xiaoqu]"]) + "</a><br>"))
                    + "</form>"));
            }
            else
            {
                c.Write(Page("<a href=\"manage.php?action=add&amp;catid=38\">发布出售信息</a> <a href=\"manage.php?action=add&amp;catid=41\">发布出租信息</a>"));
            }
        }

        private void Login(StubContext c)
        {
            if (!c.IsPost)
            {
                c.Write(Page("<form action=\"login.php\" method=\"post\">用户名<input name=\"username\"> 密码<input type=\"password\" name=\"password\">"
                    + " 验证码<input name=\"checkcodestr\"><img src=\"/checkcode.php\"><input type=\"submit\" name=\"dosubmit\" value=\"登录\"></form>"));
                return;
            }
            string code = c.Session.Code;
            c.Session.Code = null;
            if (code == null || c.Form["checkcodestr"] != code)
            {
                c.Write(Page("<h2>验证码输入错误</h2><p>请返回重新输入<br/></p>"));
            }
            else if (!IsAccount(c.Form["username"], c.Form["password"]))
            {
                c.Write(Page("<h2>用户名或密码不正确</h2>"));
            }
            else
            {
                c.Session.LoggedIn = true;
                c.Write(Page("<h2>登录成功</h2>登录积分 +1"));
            }
        }

        private void Add(StubContext c, string catid)
        {
            if (c.IsPost)
            {
                if (string.IsNullOrEmpty(c.Form["info[xiaoqu]"]))
                {
                    c.Write(Page("<h2>小区名称不能为空</h2>"));
                    return;
                }
                Store(c, catid);
                c.Write(Page("<h2>发布成功</h2>"));
                return;
            }
            bool rent = catid == "41";
            var sb = new StringBuilder("<form action=\"search.php\"><input name=\"q\"></form>"
                + "<form name=\"myform\" action=\"manage.php?action=add&amp;catid=" + catid + "\" method=\"post\" enctype=\"multipart/form-data\"><table>");
            Row(sb, "小区名称", "<input name=\"info[xiaoqu]\">");
            Row(sb, "地区", "<select name=\"info[areaid]\"><option value=\"1\">海城区</option><option value=\"2\">银海区</option><option value=\"3\">铁山港区</option><option value=\"4\">合浦县</option></select>");
            Row(sb, "房源地址", "<input name=\"info[address]\">");
            Row(sb, "物业类型", Boxes("radio", "info[wuye]", new[] { "普通住宅", "别墅", "写字楼", "商铺", "厂房" }));
            Row(sb, "建筑结构", Boxes("radio", "info[jiegou]", new[] { "钢混", "砖混", "框架" }));
            Row(sb, "朝向", Boxes("radio", "info[chaoxiang]", new[] { "东", "南", "西", "北", "南北", "东南", "西南" }));
            Row(sb, "建筑面积", "<input name=\"info[mianji]\">平方米");
            if (rent)
            {
                Row(sb, "付款方式", Boxes("radio", "info[fukuan]", new[] { "月付", "季付", "半年付", "年付" }));
                Row(sb, "租赁押金", Boxes("radio", "info[yajin]", new[] { "面议", "一月租金", "二月租金", "一季租金", "半年租金", "一年租金" }));
                Row(sb, "月租金", "<input name=\"info[price]\">元/月");
            }
            else
            {
                Row(sb, "单价/元", "<input name=\"info[danjia]\">元/平米");
                Row(sb, "出售价格", "<input name=\"info[price]\">万元");
            }
            Row(sb, "房间", Select("info[shi]", "房"));
            Row(sb, "厅", Select("info[ting]", "厅"));
            Row(sb, "阳台", Select("info[yangtai]", "阳"));
            Row(sb, "厨房", Select("info[chu]", "厨"));
            Row(sb, "卫生间", Select("info[wei]", "卫"));
            Row(sb, "配套设施", Boxes("checkbox", "info[peitao][]", new[] { "水", "电", "煤气", "宽带", "有线电视", "空调", "热水器", "冰箱", "洗衣机" }));
            Row(sb, "房源简介", "<textarea name=\"info[content]\"></textarea>");
            Row(sb, "联系电话", "<input name=\"info[tel]\">");
            Row(sb, "联系人", "<input name=\"info[contact]\">");
            Row(sb, "总楼层", "<input name=\"info[zonglouceng]\">");
            Row(sb, "所在楼层", "<input name=\"info[louceng]\">");
            Row(sb, "装修程度", Boxes("radio", "info[zhuangxiu]", new[] { "毛坯", "一般装修", "中等装修", "高档装修", "豪华装修" }));
            Row(sb, "建筑年代", "<input name=\"info[niandai]\">");
            Row(sb, "图片", "<input type=\"file\" name=\"fy_pic[1]\"><input name=\"fy_pic_description[1]\">");
            sb.Append("</table><input type=\"submit\" name=\"dosubmit\" value=\"发布\"><input type=\"submit\" name=\"preview\" value=\"预览\"><input type=\"reset\" name=\"reset\" value=\"重置\"></form>");
            c.Write(Page(sb.ToString()));
        }

        private static string Select(string name, string unit)
        {
            var numbers = new[] { "零", "一", "二", "三", "四", "五", "六" };
            return "<select name=\"" + name + "\">" + string.Concat(numbers.Select((n, i) => "<option value=\"" + i + "\">" + n + unit + "</option>")) + "</select>";
        }

        /// <summary>
        /// The code as seven-segment digits in a PNG, with a few noise lines.
        /// </summary>
        private byte[] Draw(string code)
        {
            using (var image = new Bitmap(80, 30))
            using (var g = Graphics.FromImage(image))
            using (var stream = new MemoryStream())
            {
                g.Clear(Color.White);
                for (int i = 0; i < 4; i++)
                {
                    g.DrawLine(Pens.LightGray, this.random.Next(80), this.random.Next(30), this.random.Next(80), this.random.Next(30));
                }
                for (int i = 0; i < code.Length; i++)
                {
                    string on = Segments[code[i] - '0'];
                    int x = 6 + i * 18, y = 5;
                    var rects = new[]
                    {
                        new Rectangle(x + 2, y, 8, 2), new Rectangle(x + 10, y + 2, 2, 8), new Rectangle(x + 10, y + 12, 2, 8),
                        new Rectangle(x + 2, y + 20, 8, 2), new Rectangle(x, y + 12, 2, 8), new Rectangle(x, y + 2, 2, 8), new Rectangle(x + 2, y + 10, 8, 2)
                    };
                    for (int s = 0; s < 7; s++)
                    {
                        if (on[s] == '1')
                        {
                            g.FillRectangle(Brushes.DarkBlue, rects[s]);
                        }
                    }
                }
                image.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}

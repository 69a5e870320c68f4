/*
 * Checks the Zupeng client, whose form fields carry an ASP.NET control prefix. The sale and rent
 * go to the Nanning site, while one test switches the user's city and the property type and
 * expects the client to follow the postback. Listings are read back through the stub's stored
 * fields.
 */
using System.Collections.Generic;
using System.Linq;
using SiteStub;
using Xunit;

namespace HouseClient.Tests
{
    public class ZupengRun : SiteRun<ZupengPost>
    {
        protected override List<HouseData> Listings()
        {
            var sale = Stub.Sale("青秀山庄");
            sale.Wymc = "青秀区";
            sale.CommName = "南湖";
            return new List<HouseData> { sale, Stub.Refused(), Stub.Rent("青秀山庄") };
        }
    }

    public class ZupengTests : SiteTests<ZupengPost, ZupengSite>, IClassFixture<ZupengRun>
    {
        /// <summary>
        /// Prepended to every control name the form posts; a few fields such as protocol and the d_
        /// fields are named apart from it.
        /// </summary>
        private const string Prefix = "ctl00$ContentPlaceHolder1$";

        public ZupengTests(ZupengRun run)
            : base(run, "用户名或密码错误")
        {
        }

        [Fact]
        public void SaleIsStoredWithTheEstateAreasAndPictures()
        {
            var status = this.Run.Results[0];
            Assert.Equal("http://my.zp365.com/newesf/ShowHouse.aspx?saleid=" + status.Id, status.Url);
            var listing = Stored(status);
            var expected = new Dictionary<string, string>
            {
                { "webSite", "1" }, { "HouseType", "普通住宅" }, { "CommunityName", "青秀山庄" }, { "hfCommunityID", "501" }, { "HidArea", "101,10101" },
                { "Address", "青秀区金湖路1号" }, { "Room", "3" }, { "Parlor", "2" }, { "Toilet", "1" }, { "Kitchen", "1" }, { "Balcony", "1" },
                { "Area", "98.5" }, { "Price", "85" }, { "Negotiable", null }, { "UnitPrice", "8629.44" }, { "Floor", "5" }, { "TotalFloor", "18" },
                { "Orientation", "南" }, { "Fitment", "精装" }, { "PropertyRight", "商品房" }, { "Tax", "收后" }, { "Ear", "2010" },
                { "Title", "精装三房南北通透急售" }, { "Facility", "1,2" }, { "Keywords", "青秀山庄,3居室,3居,3室,5层,5楼,2010,98平米,普通住宅,精装修,南,张三" },
                { "Hidden_ImgUrl", listing.Files[0].Url }
            };
            // Each expected key is looked up with the prefix added.
            Assert.Equal(expected, expected.ToDictionary(e => e.Key, e => listing[Prefix + e.Key]));
            Assert.Equal(2, listing[Prefix + "Feature"].Split(',').Length);
            Assert.Equal("protocol", listing["protocol"]);
            // Each file shows name and target: the two photos go to the indoor-picture target and
            // the floor plan to the plan target.
            Assert.Equal(new[] { "living.jpg:室内图", "bedroom.jpg:室内图", "plan.jpg:户型图" }, listing.Files.Select(f => f.FileName + ":" + f.Target));
        }

        [Fact]
        public void RefusedListingReportsTheSiteMessageAndTheNextOneGoes()
        {
            // The site's message is kept as it was sent, script text included.
            Assert.Equal("alert('房源标题不能为空');", this.Run.Results[1].Message);
            var rent = Stored(this.Run.Results[2]);
            Assert.Equal("rent", rent.Kind);
            // The deposit matches one month of the 1500 price. PayNum 3 shows as 季付 in the d_
            // field.
            Assert.Equal(new[] { "1500", "1500", "季付" }, new[] { rent[Prefix + "Price"], rent[Prefix + "Foregift"], rent["d_" + Prefix + "Pay"] });
        }

        [Fact]
        public void OtherCityAndTypeSwitchTheFormByPostback()
        {
            var office = Stub.Sale("漓江花园");
            office.SubType = HouseDataSubType.写字楼;
            office.Wymc = "秀峰区";
            office.CommName = "乐群";
            var results = new List<HousePostStatus>();
            // HouseGlobal.CurrentUser is shared by all tests, so the city is put back in finally
            // even if the post throws.
            HouseGlobal.CurrentUser.City = "桂林";
            try
            {
                this.Run.Site.Post(new List<HouseData> { office }, (data, status) => results.Add(status));
            }
            finally
            {
                HouseGlobal.CurrentUser.City = "南宁";
            }
            var listing = Stored(results.Single());
            // With 桂林 the client uses site "3", and the office form stores the property fee and
            // sends no Room field. The estate and areas are Guilin's.
            Assert.Equal(new[] { "3", "写字楼", "1.2", null, "502", "301,30101" }, new[] { "webSite", "HouseType", "PropFee", "Room", "hfCommunityID", "HidArea" }.Select(n => listing[Prefix + n]));
        }
    }
}

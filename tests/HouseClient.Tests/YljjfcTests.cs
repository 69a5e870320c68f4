/*
 * Checks the Yljjfc client against its stub site. It posts a sale of a known estate, a refused
 * listing and a rent whose estate must be added. Each upload is matched to the target it was sent
 * to: sale photos, rent photos or the estate drawing.
 */
using System.Collections.Generic;
using System.Linq;
using SiteStub;
using Xunit;

namespace HouseClient.Tests
{
    public class YljjfcRun : SiteRun<YljjfcPost>
    {
        protected override List<HouseData> Listings()
        {
            var rent = Stub.Rent("玉林新城");
            // The rent gets CommName 北流市, while the sale keeps 中街.
            rent.CommName = "北流市";
            return new List<HouseData> { Stub.Sale("玉林花园"), Stub.Refused(), rent };
        }
    }

    public class YljjfcTests : SiteTests<YljjfcPost, YljjfcSite>, IClassFixture<YljjfcRun>
    {
        public YljjfcTests(YljjfcRun run)
            : base(run, "用户名或密码错误")
        {
        }

        private string TargetOf(string url)
        {
            // Maps an uploaded picture's URL to the target the stub recorded for it; Single fails
            // if the URL was uploaded twice or not at all.
            return this.Site.Uploads.Single(u => u.Url == url).Target;
        }

        [Fact]
        public void SaleIsStoredWithTheKnownEstateAndPicturesAtTheirTargets()
        {
            var status = this.Run.Results[0];
            Assert.Equal("http://www.yljjfc.com/sale/house-" + status.Id + ".html", status.Url);
            var listing = Stored(status);
            var expected = new Dictionary<string, string>
            {
                { "house_title", "精装三房南北通透急售" }, { "house_type", "1" }, { "borough_name", "玉林花园" }, { "borough_id", "1" },
                { "house_right", "商品房" }, { "house_floor", "5" }, { "house_topfloor", "18" }, { "house_room", "3" }, { "house_hall", "2" },
                { "house_toilet", "1" }, { "house_veranda", "1" }, { "house_price", "85" }, { "house_totalarea", "98.5" }, { "house_age", "2010" },
                { "house_fitment", "4" }, { "house_desc", "<p>业主急售</p><p>拎包入住</p>" }, { "house_toward", "2" }, { "house_feature[]", "1,2,3" },
                { "borough_support[]", "1,2" }, { "house_picture_desc[]", "客厅,卧室" }
            };
            // Unlike GuiLin, house_desc keeps the Content HTML as it was. The three facility
            // values come from the sale's two facility items plus one more.
            Assert.Equal(expected, expected.ToDictionary(e => e.Key, e => listing[e.Key]));
            // Both photos go to the sale target in photo order, and the floor plan goes to the
            // drawing target on its own field.
            Assert.Equal(new[] { "uploadHousePicture|house|sell", "uploadHousePicture|house|sell" }, listing["house_picture_url[]"].Split(',').Select(TargetOf));
            Assert.Equal("uploadHouseDrawing|borough|drawing", TargetOf(listing["house_drawing"]));
        }

        [Fact]
        public void RefusedListingReportsTheSiteMessageAndTheRentAddsItsEstateAndDefaultPicture()
        {
            Assert.Equal("房源标题不能为空", this.Run.Results[1].Message);
            var rent = Stored(this.Run.Results[2]);
            var estate = this.Site.Estates.Single(e => e[0] == "玉林新城");
            // The new estate record is the name, the id, the address, then "3" and "1".
            Assert.Equal(new[] { "北部湾中路8号", "3", "1" }, estate.Skip(2));
            // The rent has no pictures, so the default image is uploaded and its title fills the
            // description.
            Assert.Equal(new[] { estate[1], "1500", "付三押一", "默认图片" }, new[] { rent["borough_id"], rent["house_price"], rent["house_deposit"], rent["house_picture_desc[]"] });
            // With only one picture, the field holds one URL and no comma.
            Assert.Equal("uploadHousePicture|house|rent", TargetOf(rent["house_picture_url[]"]));
        }
    }
}

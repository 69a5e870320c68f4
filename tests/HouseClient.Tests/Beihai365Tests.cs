using System.Collections.Generic;
using System.Linq;
using SiteStub;
using Xunit;

namespace HouseClient.Tests
{
    public class Beihai365Run : SiteRun<Beihai365Post>
    {
        /// <summary>
        /// The order matters: the refused listing sits between the two others so that Results[2]
        /// shows a failure does not stop the posts after it.
        /// </summary>
        protected override List<HouseData> Listings()
        {
            return new List<HouseData> { Stub.Sale("北海花园"), Stub.Refused(), Stub.Rent("银滩小区") };
        }
    }

    /// <summary>
    /// Beihai365Post against the stand-in; each post waits 150 s by the class's own pauses, so one
    /// run of posts serves these tests.
    /// </summary>
    public class Beihai365Tests : SiteTests<Beihai365Post, Beihai365Site>, IClassFixture<Beihai365Run>
    {
        public Beihai365Tests(Beihai365Run run)
            : base(run, "用户名或密码错误，请重新登录")
        {
        }

        [Fact]
        public void SaleIsStoredWithTheListingsValuesAndPictures()
        {
            var status = this.Run.Results[0];
            Assert.True(status.Success);
            var listing = Stored(status);
            Assert.Equal("http://www.beihai365.com/read.php?tid=" + status.Id, status.Url);
            Assert.Equal("708", listing.Kind);
            Assert.Equal("出售：精装三房南北通透急售", listing["atc_title"]);
            Assert.Equal("1706", listing["p_type"]);
            string content = listing["atc_content"];
            foreach (var line in new[] { "楼盘名称：北海花园", "面积：98.5平", "楼层：5/18层", "房型：3室2厅1卫", "报价：85万", "联系人：张三", "联系电话：13800000000", "周边设施：空调,热水器", "备　　注：业主急售\r\n拎包入住" })
            {
                Assert.Contains(line, content);
            }
            // The three files must arrive in this order, with plan.jpg third.
            Assert.Equal(new[] { "attachment_1", "attachment_2", "attachment_3" }, listing.Files.Select(f => f.Field));
            Assert.Equal("plan.jpg", listing.Files[2].FileName);
        }

        [Fact]
        public void RefusedListingReportsTheSiteMessageAndTheNextOneGoes()
        {
            Assert.False(this.Run.Results[1].Success);
            Assert.Equal("标题不能为空", this.Run.Results[1].Message);
            var rent = Stored(this.Run.Results[2]);
            Assert.Equal("707", rent.Kind);
            Assert.Equal("出租：两房出租家电齐全", rent["atc_title"]);
            Assert.Equal("1653", rent["p_type"]);
            Assert.Contains("报价：1500元/月", rent["atc_content"]);
        }

        [Fact]
        public void DeleteTakesTheReportedListingDown()
        {
            var sale = Stub.Sale("北海花园");
            HousePostStatus status = null;
            // The first delete of the sale's reported id succeeds and takes it out of Live; the
            // second delete of that id must fail because the listing is already gone.
            this.Run.Site.Delete(sale, this.Run.Results[0].Id, (data, result) => status = result);
            Assert.True(status.Success);
            Assert.DoesNotContain(this.Site.Live, l => l.Id.ToString() == this.Run.Results[0].Id);
            this.Run.Site.Delete(sale, this.Run.Results[0].Id, (data, result) => status = result);
            Assert.False(status.Success);
        }
    }
}

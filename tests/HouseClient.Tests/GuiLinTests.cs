/*
 * Checks the GuiLin client against its stub site. GuiLinRun posts a sale of an estate the site
 * knows, a refused listing and a rent in a district whose estate has to be added first. Further
 * tests end the stub's sessions to force a new login, delete a listing twice, and block the login
 * and estate requests.
 */
using System.Collections.Generic;
using System.Linq;
using SiteStub;
using Xunit;

namespace HouseClient.Tests
{
    public class GuiLinRun : SiteRun<GuiLinInfoPost>
    {
        protected override List<HouseData> Listings()
        {
            var rent = Stub.Rent("桂林新城");
            // The rent's Wymc is set to 七星区; the stored rent shows district "4" and the new estate
            // records the same value.
            rent.Wymc = "七星区";
            return new List<HouseData> { Stub.Sale("漓江花园"), Stub.Refused(), rent };
        }
    }

    public class GuiLinTests : SiteTests<GuiLinInfoPost, GuiLinSite>, IClassFixture<GuiLinRun>
    {
        public GuiLinTests(GuiLinRun run)
            : base(run, "用户名或密码错误")
        {
        }

        [Fact]
        public void SaleIsStoredWithTheKnownEstateAndPictures()
        {
            var status = this.Run.Results[0];
            // Unlike Beihai, the status URL puts the id in the query string.
            Assert.Equal("http://2shou.guilinlife.com/index.php?m=content&c=index&a=show&catid=8&id=" + status.Id, status.Url);
            var listing = Stored(status);
            var expected = new Dictionary<string, string>
            {
                { "info[catid]", "8" }, { "info[jiaoyi]", "1" }, { "info[title]", "精装三房南北通透急售" }, { "info[price]", "85" }, { "info[shi]", "3" },
                { "info[ting]", "2" }, { "info[wei]", "1" }, { "info[louceng]", "5" }, { "info[zonglouceng]", "18" }, { "info[mianji]", "98.5" },
                { "info[niandai]", "2010" }, { "info[content]", "业主急售拎包入住" }, { "info[peizhi][]", "3,4" }, { "info[youxiaoqi]", "16" },
                { "info[lianxiren]", "张三" }, { "info[leixing]", "普通住宅" }, { "info[zhuangxiu]", "精装" }, { "info[chaoxiang]", "南" },
                { "info[tel]", "13800000000" }, { "info[community]", "漓江花园" }, { "info[communityid]", "1" }, { "info[district]", "3" },
                { "pics_alt[]", "客厅,卧室" }
            };
            // info[content] is the listing's Content with its <p> tags removed and the paragraphs
            // joined. The estate 漓江花园 is known and gets communityid 1.
            Assert.Equal(expected, expected.ToDictionary(e => e.Key, e => listing[e.Key]));
            var pictures = listing["pics_url[]"].Split(',');
            // pics_url[] holds the URLs the uploads returned, comma-joined in photo order; each is
            // mapped back to the uploaded file's name.
            Assert.Equal(new[] { "living.jpg", "bedroom.jpg" }, pictures.Select(url => this.Site.Uploads.Single(u => u.Url == url).FileName));
        }

        [Fact]
        public void RefusedListingReportsTheSiteMessageAndTheRentAddsItsEstate()
        {
            Assert.Equal("标题不能为空", this.Run.Results[1].Message);
            var rent = Stored(this.Run.Results[2]);
            // 桂林新城 was not known, so posting the rent added it to the stub's estates. Single fails
            // if the estate was added twice.
            var estate = this.Site.Estates.Single(e => e[1] == "桂林新城");
            Assert.Equal(new[] { "7", "1500", "押一付三", estate[0], "4" }, new[] { rent["info[catid]"], rent["info[price]"], rent["info[fukuan]"], rent["info[communityid]"], rent["info[district]"] });
            // The new estate is stored with the district value and the listing's address.
            Assert.Equal(new[] { "4", "北部湾中路8号" }, new[] { estate[2], estate[3] });
        }

        [Fact]
        public void EndedSessionLogsInAgainAndTheTakeDownCloses()
        {
            // EndSessions invalidates the fixture's logged-in session, so the following Post only
            // succeeds if the client logs in again.
            this.Site.EndSessions();
            var results = new List<HousePostStatus>();
            this.Run.Site.Post(new List<HouseData> { Stub.Sale("漓江花园") }, (data, status) => results.Add(status));
            Assert.True(results.Single().Success);
            // Live holds the listings currently up on the site. Their ids are compared as strings
            // because statuses carry string ids.
            Assert.Contains(this.Site.Live, l => l.Id.ToString() == results[0].Id);

            HousePostStatus deleted = null;
            this.Run.Site.Delete(Stub.Sale("漓江花园"), results[0].Id, (data, status) => deleted = status);
            Assert.True(deleted.Success);
            Assert.DoesNotContain(this.Site.Live, l => l.Id.ToString() == results[0].Id);
            // The listing is already gone, so deleting it a second time must report failure.
            this.Run.Site.Delete(Stub.Sale("漓江花园"), results[0].Id, (data, status) => deleted = status);
            Assert.False(deleted.Success);
        }

        [Fact]
        public void UnansweredRequestsAreReportedAsFailures()
        {
            try
            {
                // Only the login request is dropped. Login makes a new post, so the fixture's
                // session is untouched.
                this.Site.Unreachable = request => request.Url.Query.Contains("a=loginsp");
                string message;
                SiteRun<GuiLinInfoPost>.Login(Stub.Password, out message);
                Assert.Equal("请确认网络连接是否正确，并且检查服务是否打开", message);

                this.Site.Unreachable = request => request.Url.Query.Contains("a=addcommunity");
                var results = new List<HousePostStatus>();
                // 象山小区 is not a known estate, so the client must add it. With that request
                // dropped, the failure is reported as AreaError rather than the network message.
                this.Run.Site.Post(new List<HouseData> { Stub.Sale("象山小区") }, (data, status) => results.Add(status));
                Assert.Equal(StringResource.AreaError, results.Single().Message);
            }
            finally
            {
                // Cleared in finally so the other tests of the class reach the stub again.
                this.Site.Unreachable = null;
            }
        }
    }
}

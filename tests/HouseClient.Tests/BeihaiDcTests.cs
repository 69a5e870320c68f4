/*
 * Checks the Beihai client against the stub site. BeihaiDcRun logs in once and posts a sale, a
 * refused listing and a rent. The tests read back the statuses by position and the listings the
 * stub stored. Other tests drive a separate login through a wrong picture code and make the add
 * request go unanswered.
 */
using System.Collections.Generic;
using System.Linq;
using SiteStub;
using Xunit;

namespace HouseClient.Tests
{
    public class BeihaiDcRun : SiteRun<BeihaiDcPost>
    {
        protected override List<HouseData> Listings()
        {
            // Results[0], [1] and [2] follow this order: the sale, the refused listing, then the
            // rent.
            return new List<HouseData> { Stub.Sale("北海花园"), Stub.Refused(), Stub.Rent("银滩小区") };
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one BeihaiDcRun for this class and pass it to every test, so
    /// all tests here share one run. The string is the site's reply to a wrong password.
    /// </summary>
    public class BeihaiDcTests : SiteTests<BeihaiDcPost, BeihaiDcSite>, IClassFixture<BeihaiDcRun>
    {
        public BeihaiDcTests(BeihaiDcRun run)
            : base(run, "用户名或密码不正确")
        {
        }

        [Fact]
        public void WrongCodeIsAskedAgainWithANewPicture()
        {
            // This uses a new post rather than the fixture's, so the login starts without a
            // session and asks for the picture code.
            var post = new BeihaiDcPost();
            var prompts = new List<InputImageCodeArgs>();
            var closed = new List<bool>();
            bool? loggedIn = null;
            post.InputImageCode += (sender, e) =>
            {
                prompts.Add(e);
                // The first prompt is answered with 0000 to get a refusal. Any later prompt would
                // get the real code, read from the stub's last session.
                string code = prompts.Count == 1 ? "0000" : this.Site.LastSession.Code;
                post.InputImageCodeCallback(code, (close, message) =>
                {
                    closed.Add(close);
                    // close is false while the code is wrong. The picture is then fetched again,
                    // which gives the session a new code, so LastSession.Code is read only after
                    // ReGetImageCode.
                    if (!close)
                    {
                        Assert.Equal("验证码输入错误", message);
                        post.ReGetImageCode(image => Assert.NotNull(image));
                        post.InputImageCodeCallback(this.Site.LastSession.Code, (again, text) => closed.Add(again));
                    }
                });
            };
            post.Login(new SiteUser { UserName = Stub.User, Password = Stub.Password }, (ok, message) => loggedIn = ok);
            Assert.NotNull(prompts[0].Image);
            // The list holds one refusal and then one success. A second InputImageCode from the
            // post would add a third entry and fail this check.
            Assert.Equal(new[] { false, true }, closed);
            Assert.True(loggedIn);
        }

        [Fact]
        public void SaleIsStoredWithTheListingsValuesAndPictures()
        {
            var status = this.Run.Results[0];
            Assert.True(status.Success);
            // The listing URL is built from the id the site returned.
            Assert.Equal("http://www.beihaidc.com/house/" + status.Id + ".html", status.Url);
            var listing = Stored(status);
            // "38" is the kind the sale is stored under; the rent in the last test is stored as
            // "41".
            Assert.Equal("38", listing.Kind);
            var expected = new Dictionary<string, string>
            {
                { "info[xiaoqu]", "北海花园" }, { "info[areaid]", "1" }, { "info[address]", "北部湾中路8号" }, { "info[wuye]", "1" },
                { "info[chaoxiang]", "2" }, { "info[mianji]", "98.5" }, { "info[danjia]", "8629" }, { "info[price]", "85" },
                { "info[shi]", "3" }, { "info[ting]", "2" }, { "info[wei]", "1" }, { "info[peitao][]", "6,7" }, { "info[louceng]", "5" },
                { "info[zonglouceng]", "18" }, { "info[zhuangxiu]", "4" }, { "info[niandai]", "2010" }, { "info[contact]", "张三" },
                { "info[tel]", "13800000000" }, { "fy_pic_description[1]", "客厅" }
            };
            // Only the listed keys are compared, so extra fields the client sends do not fail the
            // test. The danjia 8629 matches 850000 / 98.5 = 8629.44 without its fraction.
            Assert.Equal(expected, expected.ToDictionary(e => e.Key, e => listing[e.Key]));
            Assert.Null(listing["reset"]);
            // Two photos and one floor plan give three file fields, numbered from 1. The title of
            // the first photo becomes fy_pic_description[1].
            Assert.Equal(new[] { "fy_pic[1]", "fy_pic[2]", "fy_pic[3]" }, listing.Files.Select(f => f.Field));
        }

        [Fact]
        public void UnansweredPostIsReportedAsANetworkFailure()
        {
            try
            {
                // Only the POST that adds a listing gets no answer; the login and other GETs still
                // reach the stub.
                this.Site.Unreachable = request => request.HttpMethod == "POST" && request.Url.Query.Contains("action=add");
                var results = new List<HousePostStatus>();
                this.Run.Site.Post(new List<HouseData> { Stub.Sale("北海花园") }, (data, status) => results.Add(status));
                // Single also checks that exactly one status came back for the one listing.
                Assert.Equal("请确认网络连接是否正确，并且检查服务是否打开", results.Single().Message);
            }
            finally
            {
                // Reset in finally, because the stub site is shared with the other tests of the
                // class.
                this.Site.Unreachable = null;
            }
        }

        [Fact]
        public void RefusedListingReportsTheSiteMessageAndTheNextOneGoes()
        {
            // The refused listing's status carries the site's own reason.
            Assert.Equal("小区名称不能为空", this.Run.Results[1].Message);
            var rent = Stored(this.Run.Results[2]);
            Assert.Equal("41", rent.Kind);
            // Posting still went on after the refusal: the third listing, the rent, was stored
            // with its own price and payment fields.
            Assert.Equal(new[] { "1500", "2", "2", "2" }, new[] { rent["info[price]"], rent["info[fukuan]"], rent["info[yajin]"], rent["info[shi]"] });
        }
    }
}

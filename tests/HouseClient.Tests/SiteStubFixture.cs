/*
 * Sets up what every site test shares. Stub's static constructor starts the StubServer on a free
 * port, makes it the default proxy, and sets the current user and the default image. It also
 * builds the sale, rent and refused listings the runs post. SiteRun performs one whole run of a
 * site class in its constructor, and SiteTests adds the login test and the lookup of stored
 * listings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using SiteStub;
using Xunit;

namespace HouseClient.Tests
{
    /// <summary>
    /// The stand-in for the five sites, started once in-process for every site test; the
    /// client's requests reach it as their proxy.
    /// </summary>
    public static class Stub
    {
        public static readonly string User = "agent";

        public static readonly string Password = "pass123";

        public static readonly StubServer Server;

        /// <summary>
        /// A new folder per test process, so picture files from other runs are not reused.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        static Stub()
        {
            // Port 0 gets a free port from the system; it is freed again so the StubServer can
            // listen on it.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            Server = new StubServer("http://*:" + port + "/", User, Password);
            Server.Start();
            // The second argument sets BypassOnLocal, so local addresses skip the proxy while the
            // site hosts go to the stub.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port, true);
            // Shared by every test. The contact name and number appear in the stored listings, and
            // the city picks Zupeng's site.
            HouseGlobal.CurrentUser = new HouseUser { City = "南宁", DisplayName = "张三", MobileNo = "13800000000" };
            Directory.CreateDirectory(Folder);
            // Posted for listings without pictures; Yljjfc's rent shows its title 默认图片.
            HouseUserHelper.DefaultImage = Image("default.jpg", "默认图片");
        }

        public static HouseImage Image(string name, string title)
        {
            string path = Path.Combine(Folder, name);
            // Test classes can run in parallel, and the lock stops two of them writing the same
            // file at once. The file is written only once per name.
            lock (Folder)
            {
                if (!File.Exists(path))
                {
                    File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, (byte)name.Length, 0xFF, 0xD9 });
                }
            }
            // A new HouseImage on each call, so changing one listing's picture does not touch
            // another's.
            return new HouseImage { LocalImage = path, Title = title };
        }

        /// <summary>
        /// A sale of three rooms with two photos and a floor plan.
        /// </summary>
        public static HouseData Sale(string estate)
        {
            var data = new HouseData
            {
                DataType = HouseDataType.Sell,
                SubType = HouseDataSubType.普通住宅,
                Title = "精装三房南北通透急售",
                Content = "<p>业主急售</p><p>拎包入住</p>",
                AreaName = estate,
                Wymc = "海城区",
                CommName = "中街",
                Address = "北部湾中路8号",
                BuildArea = 98.5f,
                Price = 85,
                PropFee = 1.2f,
                Privilege = "产权",
                HouseOri = "南",
                FitmentType = "精装修",
                HouseAge = 2010,
                HouseType = new HouseType { RoomCount = 3, OfficeCount = 2, ToiletCount = 1, CookroomCount = 1, BalconyCount = 1 },
                HouseFloor = new HouseFloor { ProFloor = 5, FloorNum = 18 },
                Images = new List<HouseImage> { Image("living.jpg", "客厅"), Image("bedroom.jpg", "卧室") },
                HouseTypeImages = new List<HouseImage> { Image("plan.jpg", "户型图") }
            };
            // Marks the third picture as the floor plan; sites upload it apart from the photos.
            data.HouseTypeImages[0].ImageType = HouseImageEnum.Huxingtu;
            // Two facilities; the rent adds a third.
            data.RentData.HouseHave.AddRange(new[] { "空调", "热水器" });
            return data;
        }

        /// <summary>
        /// A rent of two rooms, paid quarterly with one month's deposit, without pictures.
        /// </summary>
        public static HouseData Rent(string estate)
        {
            // Builds on a new sale, so the rent keeps its address, floor plan type and facilities
            // unless changed below.
            var data = Sale(estate);
            data.DataType = HouseDataType.出租;
            data.Title = "两房出租家电齐全";
            data.Price = 1500;
            data.BuildArea = 70;
            data.HouseOri = "东";
            data.FitmentType = "简装";
            data.HouseType.RoomCount = 2;
            data.HouseType.OfficeCount = 1;
            data.HouseFloor.ProFloor = 3;
            data.HouseFloor.FloorNum = 7;
            data.RentData.HouseHave.Add("冰箱");
            // Pay every 3 months with 1 month of deposit; sites show this as, for example, 押一付三,
            // 付三押一 or 季付.
            data.RentData.Payment.PayNum = 3;
            data.RentData.Payment.DepositNum = 1;
            // Both lists are emptied, so the rent posts with no picture of its own.
            data.Images.Clear();
            data.HouseTypeImages.Clear();
            return data;
        }

        /// <summary>
        /// A listing without title and estate, which the sites refuse.
        /// </summary>
        public static HouseData Refused()
        {
            // The empty estate and empty title get refused; each site reports its own reason.
            var data = Sale(string.Empty);
            data.Title = string.Empty;
            return data;
        }
    }

    /// <summary>
    /// One run of a site class as the program drives it: log in, check the session, post the
    /// listings one after another.
    /// </summary>
    public abstract class SiteRun<T> where T : HousePostBase, new()
    {
        /// <summary>
        /// The whole run happens here, in order: log in, check the session, then post. xUnit builds
        /// the fixture once per test class, so each site posts these listings once.
        /// </summary>
        protected SiteRun()
        {
            this.Site = Login(Stub.Password, out this.LoginMessage);
            this.CheckLogin = this.Site.CheckLogin();
            // The callback adds statuses in the order given, and the tests rely on Results having
            // the same positions as Listings().
            this.Site.Post(Listings(), (data, status) => this.Results.Add(status));
        }

        public T Site { get; private set; }

        public bool CheckLogin { get; private set; }

        public string LoginMessage;

        public List<HousePostStatus> Results = new List<HousePostStatus>();

        public static T Login(string password, out string message)
        {
            var site = new T();
            // Whatever T is, a picture-code prompt is answered with the Beihai stub's current
            // session code. The result of that answer is ignored.
            site.InputImageCode += (sender, e) => site.InputImageCodeCallback(Stub.Server.Site<BeihaiDcSite>().LastSession.Code, (close, text) => { });
            string result = null;
            // message stays null on success and holds the site's text on failure.
            site.Login(new SiteUser { UserName = Stub.User, Password = password }, (ok, text) => result = ok ? null : text);
            message = result;
            return site;
        }

        protected abstract List<HouseData> Listings();
    }

    /// <summary>
    /// What every site's tests check: the login, a wrong password's message and the session check.
    /// </summary>
    public abstract class SiteTests<TPost, TSite> where TPost : HousePostBase, new() where TSite : Site
    {
        private readonly string wrongPasswordMessage;

        /// <summary>
        /// wrongPasswordMessage is the exact text this site gives for a bad password.
        /// </summary>
        protected SiteTests(SiteRun<TPost> run, string wrongPasswordMessage)
        {
            this.Run = run;
            this.wrongPasswordMessage = wrongPasswordMessage;
        }

        protected SiteRun<TPost> Run { get; private set; }

        protected TSite Site
        {
            // Looked up from the shared server on each access.
            get { return Stub.Server.Site<TSite>(); }
        }

        [Fact]
        public void LogsInAndChecksTheSession()
        {
            Assert.Null(this.Run.LoginMessage);
            Assert.True(this.Run.CheckLogin);
            string message;
            // This builds a new post, so the fixture's logged-in session is untouched.
            SiteRun<TPost>.Login("wrong", out message);
            Assert.Equal(this.wrongPasswordMessage, message);
        }

        protected Listing Stored(HousePostStatus status)
        {
            // Ids are compared as strings. Single fails if the site did not store the listing or
            // stored it twice.
            return this.Site.Listings.Single(l => l.Id.ToString() == status.Id);
        }
    }
}

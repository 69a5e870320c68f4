/*
 * Holds the listing model that the site classes read when they post: the enums for the kind of
 * listing, its sub type, image kind and rent kind, and HouseData with its nested detail objects.
 * Each constructor creates every nested object and list, so code that reads a new listing does not
 * need null checks unless a caller assigns null through a public setter. The read-only properties
 * derive their text from stored values when they are read and are never stored.
 */
using System.Collections.Generic;

namespace HouseClient
{
    /// <summary>
    /// ESF, SellData and 整租 share the value of Sell (0), so a switch cannot list Sell and one of
    /// them as separate cases, and ToString on 0 may give any of these names.
    /// </summary>
    public enum HouseDataType
    {
        Sell = 0,
        出租 = 1,
        ESF = Sell,
        SellData = Sell,
        整租 = Sell
    }

    /// <summary>
    /// The site classes compare these by order: 普通住宅 and 别墅 are residential, everything up to
    /// 写字楼 has floors, everything below Duiban is ordinary housing and everything below 写字楼
    /// (Building) is housing.
    /// </summary>
    public enum HouseDataSubType
    {
        /// <summary>
        /// Values 0 to 10 are positions in subTypeNames, so a new value needs a new entry at the
        /// same position there.
        /// </summary>
        普通住宅 = 0,
        别墅 = 1,
        Duiban = 2,
        QiugoufangXuqiu = 3,
        Duanzu = 4,
        写字楼 = 5,
        商铺 = 6,
        厂房 = 7,
        仓库 = 8,
        ChangfangCangkuZhengzu = 9,
        土地 = 10,
        /// <summary>
        /// These aliases reuse existing values, so they need no entries of their own in
        /// subTypeNames.
        /// </summary>
        Office = 写字楼,
        BangongShiye = 写字楼,
        Building = 写字楼,
        Shop = 商铺,
        Shangpu = 商铺
    }

    public enum HouseImageEnum
    {
        ShiNeiTu = 0,
        Huxingtu = 1,
        /// <summary>
        /// HouseFXT is the same value as Huxingtu (1), so the two cannot be told apart.
        /// </summary>
        HouseFXT = Huxingtu
    }

    public enum RentType
    {
        Whole = 0,
        Split = 1
    }

    /// <summary>
    /// One listing. Its sub-objects and lists are never null.
    /// </summary>
    public class HouseData
    {
        /// <summary>
        /// Eleven entries, one for each distinct HouseDataSubType value from 0 to 10, in value
        /// order.
        /// </summary>
        private static readonly string[] subTypeNames = { "普通住宅", "别墅", "其它", "求购", "短租", "写字楼", "商铺", "厂房", "仓库", "厂房仓库", "土地" };

        public HouseData()
        {
            this.HouseType = new HouseType();
            this.HouseFloor = new HouseFloor();
            this.RentData = new RentData();
            this.ShopData = new ShopData();
            this.OfficeData = new OfficeData();
            this.VillaData = new VillaData();
            this.Images = new List<HouseImage>();
            this.HouseTypeImages = new List<HouseImage>();
        }

        public HouseDataType DataType { get; set; }

        public HouseDataSubType SubType { get; set; }

        public string SubTypeName
        {
            // The enum is cast to int and used as an index: Shop and Shangpu are both 6, so both
            // give subTypeNames[6]. A value outside 0 to 10, which a cast can put in the enum,
            // throws IndexOutOfRangeException.
            get { return subTypeNames[(int)this.SubType]; }
        }

        public string Title { get; set; }

        /// <summary>
        /// The description as HTML.
        /// </summary>
        public string Content { get; set; }

        public string ContentText
        {
            // Content is parsed as a whole HTML document each time this is read, and a null
            // Content is loaded as an empty string.
            get { return HouseHelper.Instance.GetInnerText(this.Content); }
        }

        /// <summary>
        /// The estate.
        /// </summary>
        public string AreaName { get; set; }

        /// <summary>
        /// The district, e.g. 海城区.
        /// </summary>
        public string Wymc { get; set; }

        /// <summary>
        /// The part of town.
        /// </summary>
        public string CommName { get; set; }

        public string Address { get; set; }

        public float BuildArea { get; set; }

        /// <summary>
        /// 万元 for a sale, 元/月 for a rent.
        /// </summary>
        public float Price { get; set; }

        public float PropFee { get; set; }

        public string PropCompany { get; set; }

        public bool IsDivisi { get; set; }

        /// <summary>
        /// Comma-separated features.
        /// </summary>
        public string Traffic { get; set; }

        public string Privilege { get; set; }

        public string HouseOri { get; set; }

        public string ShortHouseOri
        {
            // A null HouseOri counts as empty, and every occurrence of each of the two characters
            // is removed, not only a leading or trailing one.
            get { return (this.HouseOri ?? string.Empty).Replace("朝", string.Empty).Replace("向", string.Empty); }
        }

        public string FitmentType { get; set; }

        public string ShortGanjiFitmentType
        {
            // Takes only the first character of FitmentType, or an empty string when it is null or
            // empty.
            get { return string.IsNullOrEmpty(this.FitmentType) ? string.Empty : this.FitmentType.Substring(0, 1); }
        }

        /// <summary>
        /// The year built.
        /// </summary>
        public int HouseAge { get; set; }

        public HouseType HouseType { get; set; }

        public HouseFloor HouseFloor { get; set; }

        public RentData RentData { get; set; }

        public ShopData ShopData { get; set; }

        public OfficeData OfficeData { get; set; }

        public VillaData VillaData { get; set; }

        /// <summary>
        /// Photos.
        /// </summary>
        public List<HouseImage> Images { get; set; }

        /// <summary>
        /// Floor plans.
        /// </summary>
        public List<HouseImage> HouseTypeImages { get; set; }

        public List<HouseImage> AllImages
        {
            get
            {
                // A new list on each read, with photos first and then floor plans, so adding to or
                // removing from it changes neither stored list, though the HouseImage objects are
                // shared.
                var all = new List<HouseImage>(this.Images);
                all.AddRange(this.HouseTypeImages);
                return all;
            }
        }
    }

    public class HouseType
    {
        public int RoomCount { get; set; }

        public int OfficeCount { get; set; }

        public int ToiletCount { get; set; }

        public int CookroomCount { get; set; }

        public int BalconyCount { get; set; }

        public override string ToString()
        {
            // RoomCount 3, OfficeCount 2 and ToiletCount 1 give 3室2厅1卫; CookroomCount and
            // BalconyCount are not part of the text.
            return string.Format("{0}室{1}厅{2}卫", this.RoomCount, this.OfficeCount, this.ToiletCount);
        }
    }

    public class HouseFloor
    {
        public int ProFloor { get; set; }

        public int FloorNum { get; set; }

        public override string ToString()
        {
            // ProFloor 5 and FloorNum 18 give 5/18层.
            return string.Format("{0}/{1}层", this.ProFloor, this.FloorNum);
        }
    }

    public class RentData
    {
        public RentData()
        {
            this.HouseHave = new List<string>();
            this.Payment = new Payment();
        }

        /// <summary>
        /// Facilities.
        /// </summary>
        public List<string> HouseHave { get; set; }

        public RentType RentType { get; set; }

        public string RentTypeString
        {
            // Split gives 合租, and every other value, Whole included, gives 整租.
            get { return this.RentType == RentType.Split ? "合租" : "整租"; }
        }

        public Payment Payment { get; set; }
    }

    public class Payment
    {
        /// <summary>
        /// Months paid at a time.
        /// </summary>
        public int PayNum { get; set; }

        /// <summary>
        /// Months of deposit.
        /// </summary>
        public int DepositNum { get; set; }

        /// <summary>
        /// e.g. 押一付三.
        /// </summary>
        public string To58String()
        {
            // Each count goes through CovertIntToToUpper, so 12 becomes 十二, while a negative count
            // or one of 100 or more stays in digits.
            return "押" + Openlab.Utils.Html.CrawlHelper.CovertIntToToUpper(this.DepositNum) + "付" + Openlab.Utils.Html.CrawlHelper.CovertIntToToUpper(this.PayNum);
        }

        /// <summary>
        /// e.g. 押1付3.
        /// </summary>
        public string ToGanjiVipString()
        {
            // Unlike To58String, the counts stay in digits, so a deposit of 2 and a payment of 12
            // give 押2付12.
            return "押" + this.DepositNum + "付" + this.PayNum;
        }
    }

    public class ShopData
    {
        public ShopData()
        {
            // The list is created here so the site classes can add services without checking for
            // null.
            this.BaseService = new List<string>();
        }

        public List<string> BaseService { get; set; }

        public string Type { get; set; }

        public string ShopType { get; set; }
    }

    public class OfficeData
    {
        public OfficeData()
        {
            this.BaseService = new List<string>();
        }

        public List<string> BaseService { get; set; }

        public string Type { get; set; }

        public string PropertyGrade { get; set; }
    }

    public class VillaData
    {
        public VillaData()
        {
            // The list is created here so the site classes can add to it without checking for
            // null.
            this.HaveList = new List<string>();
        }

        public List<string> HaveList { get; set; }
    }

    public class HouseImage
    {
        /// <summary>
        /// The picture's file path.
        /// </summary>
        public string LocalImage { get; set; }

        public string Title { get; set; }

        public HouseImageEnum ImageType { get; set; }
    }
}

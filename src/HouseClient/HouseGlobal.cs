using System;
using System.IO;

namespace HouseClient
{
    /// <summary>
    /// The agent whose listings are posted.
    /// </summary>
    public class HouseUser
    {
        public string City { get; set; }

        public string DisplayName { get; set; }

        public string MobileNo { get; set; }
    }

    public static class HouseGlobal
    {
        public static HouseUser CurrentUser { get; set; } = new HouseUser();
    }

    public static class HouseUserHelper
    {
        /// <summary>
        /// The agent's default picture, sent where a site wants one and a listing has none.
        /// </summary>
        public static HouseImage DefaultImage { get; set; }
    }

    public static class StringResource
    {
        public const string FormError = "信息发布失败，网站返回的页面无法识别，请稍后重试";

        public const string AreaError = "小区信息获取失败，请检查小区名称";

        public const string LoginErrorUser = "用户名或密码错误";
    }

    public static class LogManager
    {
        private static readonly object locker = new object();

        public static void Error(string message)
        {
            lock (locker)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HouseClient.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
            }
        }
    }
}

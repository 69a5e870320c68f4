/*
 * Automates posting house listings to a web forum whose pages use gb2312. It logs in by filling
 * and submitting the site's login form, and for each listing it loads the post form for a forum id
 * picked from the listing's type. It then fills in the title, the category fields, a plain-text
 * body and up to six image attachments, and uploads the form. Results go back to the base class
 * through LoginCallback, through ItemPostStop on success, or through PostNext with an error text.
 * The curPage field holds the form being filled: LoginProc and PostHouseData each replace it, and
 * FillForm depends on the one PostHouseData just created.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Openlab.Utils.Html;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System.Threading;
using Openlab.Utils;

namespace HouseClient
{
    public class Beihai365Post : HousePostBase
    {
        /// <summary>
        /// Form for the request in progress; replaced by LoginProc and PostHouseData, then read and
        /// extended by FillForm.
        /// </summary>
        private HousePostWebPage curPage = null;
        private string Tag = "Beihai365Post.";

        private string loginUrl = "http://www.beihai365.com/login.php";

        /// <summary>
        /// The {0} slot takes a forum id: CheckLogin fills it with 708 and PostHouseData with
        /// GetCurrentType.
        /// </summary>
        private string sellUrl =
                @"http://www.beihai365.com/post1.php?fid={0}"; //  出售帖子发布


        private string rentUrl =
                @"http://www.beihai365.com/post1.php?fid={0}";


        public Beihai365Post()
            : base(Encoding.GetEncoding("gb2312"))
        {
        }

        /// <summary>
        /// Downloads the login page, fills the username and password into its form at index 1 and
        /// posts it. Success or failure is reported once through LoginCallback on every path.
        /// </summary>
        protected override void LoginProc()
        {
            var content = PostHelper.DownloadString(loginUrl);

            if (!string.IsNullOrEmpty(content))
            {

                var formString = HousePostWebPage.GetFormHtmlByIndex(content, 1);
                curPage = HousePostWebPage.Create(formString);
                curPage.SetValue("pwuser", CurrentSiteUser.UserName);
                curPage.SetValue("pwpwd", CurrentSiteUser.Password);

                // Resolves the form's action attribute against loginUrl, so a relative action
                // becomes a full URL.
                var url = GetContextUrl(loginUrl, curPage.Form.GetAttributeString("action", string.Empty));

                // The response body replaces content, so the checks below read the reply to the
                // login post, not the login page.
                PostHelper.PostForm(url, curPage, ref content);

                if (!string.IsNullOrEmpty(content))
                {
                    string jumpUrl = null;


                    // Any one of three signs counts as success: a login action marker in the
                    // reply, a zero-delay refresh to the index page, or PostHelper.Url ending in
                    // /index.php after the post.
                    if (content.Contains("action=login") ||
                        content.Contains("content='0;url=http://www.beihai365.com/index.php") ||
                        PostHelper.Url.EndsWith("/index.php"))
                    {
                        // Requests the refresh target named between "url=" and "'>" before success
                        // is reported.
                        CrawlHelper.TrySubString(content, "url=", "'>", ref jumpUrl);
                        PostHelper.DownloadString(jumpUrl);


                        LoginCallback(true, string.Empty);
                    }
                    else
                    {
                        // The failure redirect is followed too, so PostHelper.Url then holds the
                        // page whose query may carry error_show.
                        string jumpContent = string.Empty;
                        CrawlHelper.TrySubString(content, "url=", "'>", ref jumpContent);
                        PostHelper.DownloadString(jumpContent);

                        var errorText = string.Empty;

                        // The error text is looked up in order: error_show decoded with
                        // HtmEncoding, then the zh_pr5 span of the login reply, then error_show
                        // again with default decoding, and finally StringResource.FormError.
                        errorText = HouseHelper.Instance.GetUrlParamByName(PostHelper.Url, "error_show");
                        if (!string.IsNullOrEmpty(errorText))
                        {
                            errorText = HttpUtility.UrlDecode(errorText, PostHelper.HtmEncoding);
                        }


                        if (string.IsNullOrEmpty(errorText))
                        {
                            CrawlHelper.TrySubString(content, "<span class=\"zh_pr5\">",
                                                    "</span>", ref errorText);
                            if (string.IsNullOrEmpty(errorText))
                            {
                                errorText = HouseHelper.Instance.GetUrlParamByName(PostHelper.Url, "error_show");
                                if (!string.IsNullOrEmpty(errorText))
                                {
                                    errorText = HttpUtility.UrlDecode(errorText);
                                }
                            }
                        }


                        if (string.IsNullOrEmpty(errorText))
                        {
                            errorText = StringResource.FormError;
                        }
                        

                        LoginCallback(false, errorText);

                    }
                }
                else
                {
                    // Reached when the login post returns an empty body.
                    LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
                }
            }
            else
            {
                // Reached when the login page itself comes back empty.
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        public override bool CheckLogin()
        {
            // A session counts as logged in when the post page for forum 708 shows the
            // post-heading text.
            return CheckLogin(string.Format(sellUrl, "708"), "发表帖子");
        }

        /// <summary>
        /// Chooses the forum id from the listing. Subtypes below Duiban give 708 for Sell and 707
        /// for any other DataType, so a rent listing of such a subtype gets 707. The other subtypes
        /// use fixed ids, and any unmatched subtype falls back to 711.
        /// </summary>
        private string GetCurrentType
        {
            get
            {
                string currentType = null;
                if (CurrentHouseData.SubType < HouseDataSubType.Duiban)
                {
                    currentType = CurrentHouseData.DataType == HouseDataType.Sell ? "708" : "707"; 
                }
                else if (CurrentHouseData.SubType == HouseDataSubType.QiugoufangXuqiu)
                {
                    currentType = "145";
                }
                else if (CurrentHouseData.SubType == HouseDataSubType.Duanzu)
                {
                    currentType = "712";
                }
                else if (CurrentHouseData.SubType == HouseDataSubType.Shangpu||
                    CurrentHouseData.SubType == HouseDataSubType.BangongShiye                 )
                {
                    currentType = "713";
                }
                else if (CurrentHouseData.SubType == HouseDataSubType.ChangfangCangkuZhengzu)
                {
                    currentType = "714";
                }
                else
                {
                    currentType = "711";
                }

                return currentType;
            }
        }

        /// <summary>
        /// Waits 60 s, then loads the post page for the listing's forum. The heading text tells
        /// whether the form is offered; otherwise the page's message is reported through PostNext.
        /// </summary>
        protected override void PostHouseData()
        {
            Thread.Sleep(60 * 1000);
            CurUrl = string.Format(sellUrl, GetCurrentType);

            var content = PostHelper.DownloadString(CurUrl);

            if (!string.IsNullOrEmpty(content))
            {
                if (content.Contains("发表帖子"))
                {
                    // The post form is the one at index 2. _hexie is read from the page script
                    // that sets it and copied into the form by hand, because the fetched HTML does
                    // not carry that value.
                    var formString = HousePostWebPage.GetFormHtmlByIndex(content, 2);
                    curPage = HousePostWebPage.Create( formString);

                    string _hexie = string.Empty;
                    CrawlHelper.TrySubString(content, "document.FORM._hexie.value='", "'", ref _hexie);
                    curPage.SetValue("_hexie", _hexie);

                    FillForm();


                }
                else
                {
                    // The whole page is logged. The message shown is the first alert("...") text,
                    // else the first span whose class contains f14, else FormError.
                    LogManager.Error(string.Concat(Tag, "PostHouseData:", content));
                    string alertString = null;
                    CrawlHelper.TrySubString(content, "alert(\"", "\"", ref alertString);

                    if (string.IsNullOrEmpty(alertString))
                    {
                        var doc = HtmlDocument.Create(content);
                        foreach (var item in doc.GetElementsByTagName("span"))
                        {
                            if (CrawlHelper.ContainsString(item.CssClass , "f14"))
                            {
                                alertString = item.Text.Trim();
                                break;
                            }
                        }
                     }

                    PostNext(string.IsNullOrEmpty(alertString) ? StringResource.FormError : alertString);
                }

            }
            else
            {
                PostNext("请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        /// <summary>
        /// GetCurrentType reads CurrentHouseData, so the loaded listing must be the one with
        /// CurDataRefId for the fid to match its forum. The verify value comes from the listing
        /// page's verifyhash script. A null reply or one without the success text returns false.
        /// </summary>
        protected override bool RemoteDeleteHouseData()
        {
            string currentType = GetCurrentType;
            // The verify token is the session's own, taken from the listing's page script.
            string verify = null;
            CrawlHelper.TrySubString(PostHelper.DownloadString("http://www.beihai365.com/read.php?tid=" + CurDataRefId), "verifyhash = '", "'", ref verify);
            var content = PostHelper.DownloadString("http://www.beihai365.com/postdel.php?action=modify&fid=" + currentType + "&tid=" + CurDataRefId + "&pid=tpc&article=0&step=1&verify=" + verify);

            return content != null && content.Contains("删除成功");
        }

        /// <summary>
        /// Success stops the item with an empty URL and id; failure hands FormError to PostNext.
        /// </summary>
        protected override void DeleteHouseData()
        {
            if (RemoteDeleteHouseData())
            {
                ItemPostStop(HousePostStatus.Create(true, string.Empty, string.Empty));
            }
            else
            {
                PostNext(StringResource.FormError);
            }
        }

        /// <summary>
        /// Fills the post form from CurrentHouseData, uploads it with its images and reports the
        /// outcome.
        /// </summary>
        private void FillForm()
        {

            // The title is prefixed with the sell word for Sell listings and the rent word for
            // every other DataType.
            string title =CurrentHouseData.DataType== HouseDataType.Sell ? "出售" : "出租";  
            curPage.SetValue("atc_title", title + "：" + CurrentHouseData.Title);


            string p_type = "0";
            string p_sub_type = "0";

            // Residential subtypes pick p_type by RoomCount thresholds, checked from the largest
            // down, and leave p_sub_type at "0". For example, 3 rooms for sale gives 1706, and 0
            // rooms for rent gives 1657.
            if (CurrentHouseData.SubType < HouseDataSubType.Duiban)
            {
                var house = CurrentHouseData.HouseType;
                if (house.RoomCount >= 4)
                {
                    p_type = CurrentHouseData.DataType == HouseDataType.Sell ? "1707" : "1655";
                }
                else if (house.RoomCount >= 3)
                {
                    p_type = CurrentHouseData.DataType == HouseDataType.Sell ? "1706" : "1654";
                }
                else if (house.RoomCount >= 2)
                {
                    p_type = CurrentHouseData.DataType == HouseDataType.Sell ? "1663" : "1653";
                }
                else if (house.RoomCount >= 1)
                {
                    p_type = CurrentHouseData.DataType == HouseDataType.Sell ? "1662" : "1652";
                }
                else
                {
                    p_type = CurrentHouseData.DataType == HouseDataType.Sell ? "1661" : "1657";
                }
            }
            else
            {

                // Other subtypes match SubTypeName exactly; only the Sell branch also sets
                // p_sub_type to "113".
                if (CurrentHouseData.DataType == HouseDataType.Sell)
                {
                    p_sub_type = "113";
                    if (CurrentHouseData.SubTypeName == "普通住宅")
                        p_type = "112";
                    else if (CurrentHouseData.SubTypeName == "别墅")
                        p_type = "113";
                    else if (CurrentHouseData.SubTypeName == "商铺")
                        p_type = "1349";
                    else if (CurrentHouseData.SubTypeName == "写字楼")
                        p_type = "1351";
                    else if (CurrentHouseData.SubTypeName == "仓库")
                        p_type = "1352";
                    else if (CurrentHouseData.SubTypeName == "厂房")
                        p_type = "1353";
                    else if (CurrentHouseData.SubTypeName == "土地")
                        p_type = "114";
                    else
                        p_type = "其它";
                }
                else
                {
                    if (CurrentHouseData.SubTypeName == "普通住宅")
                    {
                        // For ordinary rented housing, 1 room with 0 offices gives "2" and 1 room
                        // with offices gives "3". Rooms 2 to 4 map to "4" through "6", and any
                        // other count, 0 included, gives "8".
                        if (CurrentHouseData.HouseType.RoomCount == 1 && CurrentHouseData.HouseType.OfficeCount == 0)
                            p_type = "2";
                        else if (CurrentHouseData.HouseType.RoomCount == 1)
                            p_type = "3";
                        else if (CurrentHouseData.HouseType.RoomCount == 2)
                            p_type = "4";
                        else if (CurrentHouseData.HouseType.RoomCount == 3)
                            p_type = "5";
                        else if (CurrentHouseData.HouseType.RoomCount == 4)
                            p_type = "6";
                        else
                            p_type = "8";
                    }
                    else if (CurrentHouseData.SubTypeName == "别墅")
                        p_type = "7";
                    else if (CurrentHouseData.SubTypeName == "商铺")
                        p_type = "1349";
                    else if (CurrentHouseData.SubTypeName == "写字楼")
                        p_type = "1351";
                    else if (CurrentHouseData.SubTypeName == "仓库")
                        p_type = "1352";
                    else if (CurrentHouseData.SubTypeName == "厂房")
                        p_type = "1353";
                    else if (CurrentHouseData.SubTypeName == "土地")
                        p_type = "114";
                    else
                        p_type = "其它";
                 }
                 
            }

            curPage.SetValue("p_type", p_type); 
            curPage.SetValue("p_sub_type", p_sub_type); 

            // The body is plain text, one "label：value" line per field, with the price unit chosen
            // by DataType.
            var houseData = CurrentHouseData;
            var sb = new StringBuilder();

            sb.AppendLine("区域：" + houseData.Wymc + " " + houseData.CommName);
            sb.AppendLine("楼型：" + houseData.SubTypeName);
            sb.AppendLine("楼盘名称：" + houseData.AreaName);

            sb.AppendLine("地址：" + houseData.Address);

            sb.AppendLine("面积：" + houseData.BuildArea + "平");
            sb.AppendLine("楼层：" + houseData.HouseFloor);
            sb.AppendLine("房型：" + houseData.HouseType);

            sb.AppendLine("报价：" + houseData.Price + (houseData.DataType == HouseDataType.Sell ? "万" : "元/月"));

            sb.AppendLine("年份：" + houseData.HouseAge);

            sb.AppendLine("联系人：" + DisplayName);
            sb.AppendLine("联系电话：" + MobileNo);

            // RentData is dereferenced here for every DataType, so it must be non-null even for
            // sale listings.
            sb.AppendLine("周边设施：" + string.Join(",", houseData.RentData.HouseHave.ToArray()));

            // <br> and <p> become CRLF and </p> is removed before GetInnerText, so paragraph
            // breaks in the HTML content survive as line breaks.
            var lineBreakRegex = new Regex(
                        @"<br>|<p>",
                            RegexOptions.IgnoreCase);


            string remark = lineBreakRegex.Replace(CurrentHouseData.Content, "\r\n");
            var paragraphEndRegex = new Regex(
                        @"</p>",
                            RegexOptions.IgnoreCase);


            remark = paragraphEndRegex.Replace(remark, string.Empty);



            remark = HouseHelper.Instance.GetInnerText(remark).Trim();

            sb.AppendLine("备　　注：" + remark);


            curPage.SetValue("atc_content", sb.ToString());


            // Only the first six images are attached, numbered 1 to 6 in the field names.
            var images = CurrentHouseData.AllImages;
            if (images.Count > 6)
            {
                images = images.GetRange(0, 6);
            }

            int j = 1;
            foreach (var item in images)
            {
                var dict = new Dictionary<string, string>();
                dict.Add("attachment_" + j, Path.GetFileName(item.LocalImage));

                dict.Add("atc_desc" + j, "");
                dict.Add("att_special" + j, "0");
                dict.Add("att_ctype" + j, "money");
                dict.Add("atc_needrvrc" + j, "0");


                // Each attachment carries its own description and flag fields from dict and is
                // sent as image/pjpeg whatever the file type.
                var field = new FileTextField(dict, item, "attachment_" + j, @"image/pjpeg");
                curPage.AddField(field);

                j++;
            }



            var action = curPage.Form.GetAttributeString("action", string.Empty);
            // The action is resolved against CurUrl, the post page the form came from.
            var url = GetContextUrl(CurUrl, action);

            string content = null;

            // Waits 60 * 1500 ms = 90 s before uploading. With the 60 s pause in
            // PostHouseData, which calls this, each post takes at least 150 s.
            Thread.Sleep(60 * 1500);

            PostHelper.UploadImages(url, CurUrl, curPage, null, ref content);


            if (!string.IsNullOrEmpty(content))
            {
                // A zero-delay refresh to read.php marks success. Given
                // content='0;url=read.php?tid=123', jumpUrl becomes "read.php?tid=123" and tid
                // becomes "123", and the resolved URL is requested before ItemPostStop.
                if (content.Contains("content='0;url=read.php"))
                {
                    string jumpUrl = null;
                    CrawlHelper.TrySubString(content, ";url=", "'", ref jumpUrl);
                    string detailUrl = GetContextUrl(CurUrl, jumpUrl);
                    PostHelper.DownloadString(detailUrl);

                    string tid = string.Empty;
                    CrawlHelper.TrySubString(content, "tid=", "'", ref tid);

                    ItemPostStop(HousePostStatus.Create(true, detailUrl, tid));

                    return;
                }


                // The alert text, or FormError if there is none, is the default. A span whose
                // class equals f14 overrides it, and the whole reply is logged.
                string alertString = null;
                CrawlHelper.TrySubString(content, "alert(\"", "\"", ref alertString);

                if (string.IsNullOrEmpty(alertString))
                {
                    alertString = StringResource.FormError;
                }

                var doc = HtmlDocument.Create(content);
                foreach (var item in doc.GetElementsByTagName("span"))
                {
                    if (item.CssClass == "f14")
                    {
                        alertString = item.Text.Trim();
                        break;
                    }
                }

                LogManager.Error(string.Concat(Tag, "FillForm:" , content));

                PostNext(alertString);

            }
            else
            {
                // Reached when the upload returns an empty body.
                PostNext("请确认网络连接是否正确，并且检查服务是否打开");
            }

        }

    }
}

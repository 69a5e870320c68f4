/*
 * Automates a member account on a classifieds site whose pages use gb2312: logging in, publishing
 * a house listing under one of five categories, and taking a listing down. LoginProc fills the
 * login form, keeps the cookies the site sets and reports through LoginCallback. PostHouseData
 * loads the category's publish form, resolves the listing's community by searching for it or
 * adding it, fills each table row by its label text, uploads up to five images and submits.
 * curPage is shared state: LoginProc and PostHouseData each replace it, and WriteAreaInfo writes
 * into whatever it holds, so GetAreaInfo must run after PostHouseData has created the publish
 * page.
 */
using Openlab.Utils.Html;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;


namespace HouseClient
{
    public class GuiLinInfoPost : HousePostBase
    {
        /// <summary>
        /// Besides being the page the login form is fetched from, this URL is the base for
        /// resolving the form's relative action and the second argument of every request in the
        /// login sequence.
        /// </summary>
        string loginUrl = "http://2shou.guilinlife.com/index.php?m=member&c=index&a=login";
        /// <summary>
        /// Prefix for entries written by GetErrorMessage, which appends the caller's tag, giving
        /// for example "GuiLinInfoPost.LoginProc:" followed by the whole body.
        /// </summary>
        string Tag = "GuiLinInfoPost.";

        /// <summary>
        /// Holds the login form during LoginProc and the publish form during PostHouseData;
        /// WriteAreaInfo and the row-filling loop write their fields into it.
        /// </summary>
        HousePostWebPage curPage = null;

        /// <summary>
        /// The five publish URLs differ only in catid, which RemoteDeleteHouseData reads back by
        /// name, so that parameter must stay in each URL. CheckLogin and GetCookie use sellUrl.
        /// </summary>
        string sellUrl = "http://2shou.guilinlife.com/index.php?m=member&c=content&a=publish&catid=8";
        string splitUrl = "http://2shou.guilinlife.com/index.php?m=member&c=content&a=publish&catid=11";
        string rentUrl = "http://2shou.guilinlife.com/index.php?m=member&c=content&a=publish&catid=7";
        string officeUrl = "http://2shou.guilinlife.com/index.php?m=member&c=content&a=publish&catid=12";
        string otherUrl = "http://2shou.guilinlife.com/index.php?m=member&c=content&a=publish&catid=13";


        /// <summary>
        /// The gb2312 encoding goes to the base constructor; GetAreaInfo URL-encodes the community
        /// name and address with PostHelper.HtmEncoding.
        /// </summary>
        public GuiLinInfoPost()
            : base(Encoding.GetEncoding("gb2312"))
        {

        }

        protected override void LoginProc()
        {
            // A null or empty login page skips the whole sequence and is reported as a network
            // failure at the final else.
            string body = PostHelper.DownloadString(loginUrl);
            if (!string.IsNullOrEmpty(body))
            {
                // The login form is picked by its index on the page, so a change in the page's
                // form layout means this index must change too.
                string form = HousePostWebPage.GetFormHtmlByIndex(body, 1);
                curPage = HousePostWebPage.Create(form);

                curPage.SetValue("username", CurrentSiteUser.UserName);
                curPage.SetValue("password", CurrentSiteUser.Password);
                string url = GetContextUrl(loginUrl, curPage.Form.GetAttributeString("action", string.Empty));
                // Automatic redirects are off only around the login post, so the post's own reply
                // is what lands in body and PostHelper.Url for the check below; they are switched
                // back on at once for every later request.
                PostHelper.BrowseModel.Redirect = false;
                PostHelper.PostForm(url, loginUrl, curPage, null, ref body);
                PostHelper.BrowseModel.Redirect = true;
                // Either the reply text containing 登录成功 or the current URL being the loginsp page
                // passes this first check, but only a second reply from loginsp that contains 登录成功
                // reports success.
                if ((!string.IsNullOrEmpty(body)
                    && body.Contains("登录成功"))
                    || CrawlHelper.EqualsString(PostHelper.Url, "http://2shou.guilinlife.com/index.php?m=member&c=index&a=loginsp"))
                {
                    // The cookies from the login reply are stored before the loginsp request so
                    // that request carries them; GetCookie runs again afterwards to keep any
                    // cookies loginsp sets.
                    GetCookie();
                    body = PostHelper.DownloadString("http://2shou.guilinlife.com/index.php?m=member&c=index&a=loginsp", loginUrl);
                    if (body != null && body.Contains("登录成功"))
                    {
                        GetCookie();
                        LoginCallback(true, string.Empty);
                    }
                    else
                    {
                        // A null reply means no connection; a reply without the success text is
                        // searched for the site's error message.
                        string errorMsg = body == null ? "请确认网络连接是否正确，并且检查服务是否打开" : GetErrorMessage(body, "LoginProc");
                        LoginCallback(false, errorMsg);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(body))
                    {
                        string errorMsg = GetErrorMessage(body, "LoginProc");
                        LoginCallback(false, errorMsg);
                    }
                    else
                    {
                        LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
                    }
                }
            }
            else
            {
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        /// <summary>
        /// Looks first for the first p element whose class is exactly "err", then for the first div
        /// whose class is exactly "content guery". Class attributes are compared as whole strings,
        /// so extra classes or another order do not match. An element found with empty text falls
        /// through to the next step. With no message found, the whole body is logged and a body
        /// shorter than 30 characters is returned trimmed, for example a 7-character reply; a
        /// longer one gives StringResource.FormError.
        /// </summary>
        private string GetErrorMessage(string body, string tag)
        {
            string errorMsg = null;
            HtmlDocument doc = HtmlDocument.Create(body);
            foreach (HtmlElement ele in doc.GetElementsByTagName("p"))
            {
                if (ele.CssClass == "err")
                {
                    errorMsg = ele.Text.Trim();
                    break;
                }
            }

            if (string.IsNullOrEmpty(errorMsg))
            {
                foreach (HtmlElement ele in doc.GetElementsByTagName("div"))
                {
                    if (ele.CssClass == "content guery")
                    {
                        errorMsg = ele.Text.Trim();
                        break;
                    }
                }
            }

            if (string.IsNullOrEmpty(errorMsg))
            {
                LogManager.Error(Tag + tag + ":" + body);
                // The length test uses the untrimmed body, so surrounding whitespace counts toward
                // the 30 characters.
                if (body.Length < 30)
                {
                    errorMsg = body.Trim();
                }
                else
                {
                    errorMsg = StringResource.FormError;
                }
            }
            return errorMsg;
        }

        /// <summary>
        /// Parses the Set-Cookie header of the last response. A cookie whose name already matches
        /// one sent to sellUrl has its value updated in place. Any other cookie is added at path
        /// "/" for the whole parent domain, so it also reaches the publish, upload and community
        /// pages.
        /// </summary>
        private void GetCookie()
        {
            CookieCollection cookies = PostHelper.GetCookiesFromReponseHeadEx(PostHelper.BrowseModel.Response.Headers["Set-Cookie"], PostHelper.BrowseModel.Response.ResponseUri.Host);
            Cookie cookie;
            foreach (Cookie c in cookies)
            {
                cookie = PostHelper.FindCookie(sellUrl, c.Name);
                if (cookie == null)
                {
                    PostHelper.SetCookie(new Cookie(c.Name, c.Value, @"/", @".guilinlife.com"));
                }
                else
                {
                    cookie.Value = c.Value;
                }
            }
        }

        /// <summary>
        /// Searches the community list for CurrentHouseData.AreaName and needs an exact match with
        /// the second single-quoted value of a row's onclick. The id is the text between "Name',"
        /// and the next comma, and the district is the text after that id and a comma. For
        /// "...Lakeside',15,4,..." the id is 15 and the district is 4. The third quoted value is
        /// used as the address. Returns false only when the search fails and adding the community
        /// also fails.
        /// </summary>
        private bool GetAreaInfo()
        {
            string url = "http://2shou.guilinlife.com/index.php?m=house&c=house&a=communitylist&keywords="
                + HttpUtility.UrlEncode(CurrentHouseData.AreaName, PostHelper.HtmEncoding)
                + "&dosubmit=搜索小区";
            string body = PostHelper.DownloadString(url, CurUrl);
            HtmlDocument doc = HtmlDocument.Create(body);
            HtmlElement cont = doc.GetElementById("communitylist");
            bool found = false;
            foreach (HtmlElement eleTr in cont.GetElementsByTagName("tr"))
            {
                string trClick = eleTr.GetAttributeString("onclick", string.Empty);
                if (!string.IsNullOrEmpty(trClick))
                {
                    string[] items = HouseHelper.Instance.ParseJsParam(trClick, '\'');
                    if (items[1] == CurrentHouseData.AreaName)
                    {
                        found = true;
                        string areaId = null;
                        string district = null;
                        CrawlHelper.TrySubString(trClick, CurrentHouseData.AreaName + "',", ",", ref areaId);
                        CrawlHelper.TrySubString(trClick, areaId + ",", ",", ref district);
                        WriteAreaInfo(CurrentHouseData.AreaName, areaId, items[2], district);
                        break;
                    }
                }
            }

            // Fallback that adds the community. The add form is filled mainly so SetSelectByText
            // resolves the city option whose text is CurrentHouseData.Wymc. The request itself is
            // a GET built by hand from the name, that option's value and the address.
            if (!found)
            {
                body = PostHelper.DownloadString("http://2shou.guilinlife.com/index.php?m=house&c=house&a=communitylist", CurUrl);
                string form = HousePostWebPage.GetFormHtmlByIndex(body, 2);
                HousePostWebPage areaPage = HousePostWebPage.Create(form);
                areaPage.SetValue("info[lpname]", CurrentHouseData.AreaName);
                TextField cityField = areaPage.GetFieldByName("info[areacity]");
                areaPage.SetSelectByText(cityField.Ele, CurrentHouseData.Wymc, 1);
                areaPage.SetValue("info[address]", CurrentHouseData.Address);
                string addUrl = "http://2shou.guilinlife.com/index.php?m=house&c=house&a=addcommunity&info[lpname]="
                    + HttpUtility.UrlEncode(CurrentHouseData.AreaName, PostHelper.HtmEncoding)
                    + "&info[areacity]=" + cityField.FieldValue
                    + "&info[address]=" + HttpUtility.UrlEncode(CurrentHouseData.Address, PostHelper.HtmEncoding)
                    + "&addsubmit=提交";
                body = PostHelper.DownloadString(addUrl, CurUrl);
                // Only a reply containing 添加成功 counts. The new id is the text after "communityid="
                // up to the next "&", and the city value doubles as the district.
                if (body != null && body.Contains("添加成功"))
                {
                    found = true;
                    string newAreaId = null;
                    CrawlHelper.TrySubString(body, "communityid=", "&", ref newAreaId);
                    WriteAreaInfo(CurrentHouseData.AreaName, newAreaId, CurrentHouseData.Address, cityField.FieldValue);
                }
            }
            return found;
        }

        /// <summary>
        /// Writes into curPage, so it must be called after PostHouseData has replaced the login
        /// page with the publish page. The community name fills two fields.
        /// </summary>
        private void WriteAreaInfo(string areaName, string areaId, string address, string district)
        {
            curPage.SetValue("info[community]", areaName);
            curPage.SetValue("info[communityname]", areaName);
            curPage.SetValue("info[communityid]", areaId);
            curPage.SetValue("info[houseaddress]", address);
            curPage.SetValue("info[district]", district);
        }

        /// <summary>
        /// The session counts as live when the sale publish page shows 标题：, the same marker
        /// PostHouseData uses to recognize the publish form.
        /// </summary>
        public override bool CheckLogin()
        {
            return CheckLogin(sellUrl, "标题：");
        }

        /// <summary>
        /// Chooses the category the same way PostHouseData does, and both must stay in step. Below
        /// Building: sale, shared rent or rent. Above Shop: other. Building through Shop: office.
        /// The catid of that page and CurDataRefId form the take-down request. Only a reply with
        /// 操作成功 counts as taken down.
        /// </summary>
        protected override bool RemoteDeleteHouseData()
        {
            string catId = null;
            // Every branch below assigns CurUrl, so this first value never survives.
            CurUrl = sellUrl;
            if (CurrentHouseData.SubType < HouseDataSubType.Building)
            {
                if (CurrentHouseData.DataType == HouseDataType.SellData)
                {
                    CurUrl = sellUrl;
                }
                else
                {
                    if (CurrentHouseData.RentData.RentType == RentType.Split)
                    {
                        CurUrl = splitUrl;
                    }
                    else
                    {
                        CurUrl = rentUrl;
                    }
                }
            }
            else if (CurrentHouseData.SubType > HouseDataSubType.Shop)
            {
                CurUrl = otherUrl;
            }
            else
            {
                CurUrl = officeUrl;
            }
            catId = HouseHelper.Instance.GetUrlParamByName(CurUrl, "catid");
            string url = "http://2shou.guilinlife.com/index.php?m=member&c=content&a=openc&catid=" + catId + "&id=" + CurDataRefId + "&s=10";
            // CurUrl, the category's publish page, is passed as the second argument to the
            // take-down request.
            string body = PostHelper.DownloadString(url, CurUrl);

            return body != null && body.Contains("操作成功");
        }

        protected override void PostHouseData()
        {
            // Blocks the calling thread for ten seconds before loading the form; a second
            // ten-second wait comes before the submit.
            Thread.Sleep(10 * 1000);

            // Must choose the same category as RemoteDeleteHouseData, because a later take-down
            // rebuilds the catid from this choice.
            CurUrl = sellUrl;
            if (CurrentHouseData.SubType < HouseDataSubType.Building)
            {
                if (CurrentHouseData.DataType == HouseDataType.SellData)
                {
                    CurUrl = sellUrl;
                }
                else
                {
                    if (CurrentHouseData.RentData.RentType == RentType.Split)
                    {
                        CurUrl = splitUrl;
                    }
                    else
                    {
                        CurUrl = rentUrl;
                    }
                }
            }
            else if (CurrentHouseData.SubType > HouseDataSubType.Shop)
            {
                CurUrl = otherUrl;
            }
            else
            {
                CurUrl = officeUrl;
            }
            string body = PostHelper.DownloadString(CurUrl, CurUrl);
            if (!string.IsNullOrEmpty(body))
            {
                // Without 标题： the page is not the publish form and is treated as an error or
                // login-expired page in the else branch.
                if (body.Contains("标题："))
                {
                    string form = HousePostWebPage.GetFormHtmlByIndex(body, 1);
                    string[] args = null;

                    string urlString = null;
                    // Takes the text from "flashupload" up to the next double quote and splits it
                    // on single quotes. args[3] through args[6] then supply args, module, catid
                    // and authkey of the upload settings request.
                    CrawlHelper.TrySubString(body, "flashupload", "\"", ref urlString);
                    args = HouseHelper.Instance.ParseJsParam(urlString, '\'');
                    curPage = HousePostWebPage.Create(form);

                    // Only residential subtypes, those below Building, need a community, and
                    // failing to find or add one ends this item with StringResource.AreaError.
                    if (CurrentHouseData.SubType < HouseDataSubType.Building)
                    {
                        if (!GetAreaInfo())
                        {
                            PostNext(StringResource.AreaError);
                            return;
                        }
                    }



                    // Each row is filled by the first label in this chain that its text contains,
                    // so the order of the tests decides which row gets which value.
                    foreach (HtmlElement tr in curPage.Form.GetElementsByTagName("tr"))
                    {
                        string tdLine = tr.Text;
                        if (tdLine.Contains("交易类型："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("select");
                            string strVal = CurrentHouseData.DataType == HouseDataType.SellData ? "出售" : "出租";
                            curPage.SetSelectByText(eles[0], strVal, 1);
                        }
                        else if (tdLine.Contains("标题："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("input");
                            curPage.SetFieldValue(eles[0], CurrentHouseData.Title);
                        }
                        else if (tdLine.Contains("售价："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("input");
                            // The 售价： row takes Price unchanged, while the 价格： row below
                            // multiplies it by 10000 for sale data: a Price of 85 becomes
                            // "850000".
                            curPage.SetFieldValue(eles[0], CurrentHouseData.Price.ToString());
                        }
                        else if (tdLine.Contains("户型："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("select");
                            HouseType houseType = CurrentHouseData.HouseType;
                            // Room, living-room and toilet counts fill the first three selects by
                            // their numeric text, for example "3".
                            curPage.SetSelectByText(eles[0], houseType.RoomCount.ToString(),-1);
                            curPage.SetSelectByText(eles[1], houseType.OfficeCount.ToString(), -1);
                            curPage.SetSelectByText(eles[2], houseType.ToiletCount.ToString(), -1);
                            eles = tr.GetElementsByTagName("input");
                            // The first input of this row gets ProFloor and the second FloorNum.
                            curPage.SetFieldValue(eles[0], CurrentHouseData.HouseFloor.ProFloor.ToString());
                            curPage.SetFieldValue(eles[1], CurrentHouseData.HouseFloor.FloorNum.ToString());
                        }
                        else if (tdLine.Contains("面积："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("input");
                            curPage.SetFieldValue(eles[0], CurrentHouseData.BuildArea.ToString());
                        }
                        else if (tdLine.Contains("年代："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("input");
                            curPage.SetFieldValue(eles[0], CurrentHouseData.HouseAge.ToString());
                        }
                        else if (tdLine.Contains("价格："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("input");
                            double price = CurrentHouseData.DataType == HouseDataType.SellData ? CurrentHouseData.Price * 10000 : CurrentHouseData.Price;
                            curPage.SetFieldValue(eles[0], price.ToString());
                        }
                        else if (tdLine.Contains("租金："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("input");
                            curPage.SetFieldValue(eles[0], CurrentHouseData.Price.ToString());
                            eles = tr.GetElementsByTagName("select");
                            // The payment select is optional in this row, so the rent amount is
                            // still set when it is absent.
                            if (eles.Count > 0)
                            {
                                curPage.SetSelectByText(eles[0], CurrentHouseData.RentData.Payment.To58String(), 1);
                            }
                        }
                        else if (tdLine.Contains("物品描述：") || tdLine.Contains("房源描述："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("textarea");
                            curPage.SetFieldValue(eles[0], CurrentHouseData.ContentText);
                        }
                        else if (tdLine.Contains("房屋配置："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("input");
                            // Checkboxes are ticked by matching the text that follows each box
                            // against RentData.HouseHave.
                            curPage.SelectedCheckboxByNextText(eles[0], CurrentHouseData.RentData.HouseHave);
                        }
                        else if (tdLine.Contains("有效期："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("select");
                            // Sets the select's value directly instead of matching option text as
                            // the other selects do.
                            curPage.SetFieldValue(eles[0], "16");
                        }
                        else if (tdLine.Contains("联系人："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("input");
                            curPage.SetFieldValue(eles[0], DisplayName);
                        }
                        else if (tdLine.Contains("房屋相关："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("select");
                            // The first select in this row is left at its default; the next three
                            // get the subtype name, fitment and orientation.
                            curPage.SetSelectByText(eles[1], CurrentHouseData.SubTypeName, 0);
                            curPage.SetSelectByText(eles[2], CurrentHouseData.ShortGanjiFitmentType, 0);
                            curPage.SetSelectByText(eles[3], CurrentHouseData.ShortHouseOri, 1);
                        }
                        else if (tdLine.Contains("电话："))
                        {
                            List<HtmlElement> eles = tr.GetElementsByTagName("input");
                            curPage.SetFieldValue(eles[0], MobileNo);
                        }
                    }

                    #region 图片
                    List<HouseImage> imgList = CurrentHouseData.Images;
                    // Only the first five images are uploaded; the rest are dropped.
                    if (imgList.Count > 5)
                    {
                        imgList = imgList.GetRange(0, 5);
                    }

                    string uploadUrl = GetContextUrl(CurUrl, "/index.php?m=attachment&c=attachments&a=swfupload&dosubmit=1");
                    Dictionary<string, string> fileHeader = new Dictionary<string, string>();
                    // Every image upload is sent with a "Shockwave Flash" User-Agent header.
                    fileHeader["User-Agent"] = "Shockwave Flash";

                    Dictionary<string, string> jspost = new Dictionary<string, string>();
                    string jsUrl = "http://2shou.guilinlife.com/index.php?m=attachment&c=attachments&a=swfupload&args="
                        + args[3] + "&module=" + args[4] + "&catid=" + args[5] + "&authkey=" + args[6];
                    body = PostHelper.DownloadString(jsUrl);
                    string unJsonStr = null;
                    // The post_params object is cut off at "}," so its closing brace is added back
                    // before decoding. Each key and value is copied as a string into the fields
                    // sent with every upload. If the marker is missing, only Filename is sent.
                    if (CrawlHelper.TrySubString(body, "post_params:", "},", ref unJsonStr))
                    {
                        unJsonStr += "}";
                        Hashtable js = JSON.JsonDecode(unJsonStr) as Hashtable;
                        foreach (DictionaryEntry en in js)
                        {
                            jspost[en.Key.ToString()] = en.Value.ToString();
                        }
                    }

                    foreach (HouseImage img in imgList)
                    {
                        // Filename is overwritten for each image and shares the dictionary with
                        // the decoded parameters.
                        jspost["Filename"] = Path.GetFileName(img.LocalImage);
                        string strImgId = UploadImage(img, jspost, fileHeader, uploadUrl, CurUrl, "Filedata", "application/octet-stream");
                        if (!string.IsNullOrEmpty(strImgId))
                        {
                            // The upload reply is split on commas, and only a reply with more than
                            // two parts is kept. For "a,b,c" the second part, "b", is added as a
                            // pics_url[] field with the image title as its pics_alt[]. Failed
                            // uploads are skipped and the post goes on without them.
                            string[] parts = strImgId.Split(',');
                            if (parts.Length > 2)
                            {
                                curPage.AddField(new TextField("pics_url[]", parts[1]));
                                curPage.AddField(new TextField("pics_alt[]", img.Title));
                            }
                        }
                    }
                    #endregion

                    // The form's action is resolved against the category page before the post.
                    string postUrl = curPage.Form.GetAttributeString("action", string.Empty);
                    postUrl = GetContextUrl(CurUrl, postUrl);
                    Thread.Sleep(10 * 1000);
                    PostHelper.PostForm(postUrl, CurUrl, curPage, null, ref body);
                    if (!string.IsNullOrEmpty(body))
                    {

                        // After either success text, the first link on the published-items page
                        // whose href contains "&id=" supplies the listing URL and id passed to
                        // ItemPostStop. If no link matches, both stay null.
                        if (body.Contains("成功") || body.Contains("已发布"))
                        {
                            body = PostHelper.DownloadString("http://2shou.guilinlife.com/index.php?m=member&c=content&a=infomanage&s=published", CurUrl);
                            HtmlDocument doc = HtmlDocument.Create(body);
                            string url = null, id = null;
                            foreach (HtmlElement a in doc.GetElementsByTagName("a"))
                            {
                                string href = a.GetAttributeString("href", string.Empty);
                                if (href.Contains("&id="))
                                {
                                    url = GetContextUrl(CurUrl, href);
                                    id = HouseHelper.Instance.GetUrlParamByName(href, "id");
                                    break;
                                }
                            }
                            ItemPostStop(HousePostStatus.Create(true, url, id));
                        }
                        else
                        {
                            string errorMsg = GetErrorMessage(body, "PostHouseData 2");
                            PostNext(errorMsg);
                        }
                    }
                    else
                    {
                        PostNext("请确认网络连接是否正确，并且检查服务是否打开");
                    }

                }
                else
                {
                    string errorMsg = GetErrorMessage(body, "PostHouseData");
                    // 登录超时

                    if (errorMsg.Contains("重新登录"))
                    {
                        // When the error asks for a fresh login, LoginCallback is replaced so that
                        // a successful login re-enters PostHouseData from the start, including its
                        // ten-second wait. A failed login reports the original error message.
                        LoginCallback = delegate(bool ret, string msg)
                        {
                            if (ret)
                            {
                                PostHouseData();
                            }
                            else
                            {
                                PostNext(errorMsg);
                            }
                        };
                        LoginProc();
                    }
                    else
                    {
                        PostNext(errorMsg);
                    }
                }
            }
            else
            {
                // An empty or missing publish page ends this item with the network-failure
                // message.
                PostNext("请确认网络连接是否正确，并且检查服务是否打开");
            }
        }
    }
}

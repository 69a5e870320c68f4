/*
 * Site adapter that logs in and posts sale or rent listings through HTML forms, using the gb2312
 * encoding. Login runs in two steps: LoginProc loads and fills the login form and asks the user
 * for a captcha, then InputImageCodeCallback stores the caller's callback and runs SubmitLogin to
 * post the form. SubmitLogin then reports success, asks again after a wrong captcha, or closes the
 * prompt and reports failure. On success it also reads the add-listing links from the member page,
 * which CheckLogin and PostHouseData then use. curPage holds the login form between the two steps
 * and is later replaced by the listing form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Threading;
using Openlab.Utils.Net;
using System.IO;
using System.Net;
using Openlab.Utils.Html;
using Openlab.Utils;

namespace HouseClient
{
    public class BeihaiDcPost : HousePostBase
    {
        private string loginUrl = "http://www.beihaidc.com/member/login.php";

        /// <summary>
        /// LoginProc sets this page and SubmitLogin posts it, so SubmitLogin must not run before
        /// LoginProc has loaded the form.
        /// </summary>
        private HousePostWebPage curPage = null;

        /// <summary>
        /// Prefix for the log entries written by GetErrorMsg.
        /// </summary>
        private string Tag = "BeihaiDcPost.";

        /// <summary>
        /// Default add-form addresses, replaced after login by the links found on the member page.
        /// Their catid parameter is later reused to build the management list address.
        /// </summary>
        private string sellUrl = "http://www.beihaidc.com/manage.php?action=add&catid=38";

        private string rentUrl= "http://www.beihaidc.com/manage.php?action=add&catid=41";

        public BeihaiDcPost()
            : base(Encoding.GetEncoding("gb2312"))
        {

        }

        #region HousePost 成员 

        protected override void LoginProc()//登陆
        {
            // An empty or failed download ends login at once with the network message, and no
            // captcha is asked for.
            var resp = PostHelper.DownloadString(loginUrl);
            if (!string.IsNullOrEmpty(resp))
            {
                curPage = HousePostWebPage.Create(resp);
                // Both username and uname are set, so whichever of the two the form uses gets the
                // user name.
                curPage.SetValue("username", CurrentSiteUser.UserName);
                curPage.SetValue("uname", CurrentSiteUser.UserName);
                curPage.SetValue("password", CurrentSiteUser.Password);
                curPage.SetValue("dosubmit", "登 录");
                {
                    // Login does not finish here. A fresh captcha is fetched and handed to the
                    // user, and the form is posted only when InputImageCodeCallback supplies the
                    // code.
                    UserInputImageCode(new InputImageCodeArgs(this, ReGetImageCode(), "请输入登录验证码"));
                }
            }
            else
            {
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        /// <summary>
        /// Settles both pending callbacks. The captcha callback is called at most once and then
        /// cleared. LoginCallback is called in every case except a wrong captcha, which leaves
        /// login open for another code.
        /// </summary>
        private void SubmitLogin(string imgCode)
        {
            // An empty code is not written, so the form keeps whatever captcha value it already
            // had.
            if (!string.IsNullOrEmpty(imgCode))
            {
                curPage.SetValue("checkcodestr", imgCode);
            }
            string actionUrl = curPage.Form.GetAttributeString("action", string.Empty);
            // The form action may be relative, so it is resolved against the login page address.
            actionUrl = GetContextUrl(loginUrl, actionUrl);
            string resp = null;
            PostHelper.PostForm(actionUrl, loginUrl, curPage, null, ref resp);

            if (!string.IsNullOrEmpty(resp))
            {

                // Success is recognised only by text that appears on the member page. Any other
                // reply is treated as an error page.
                if (resp.Contains("登录积分") || resp.Contains("发布出售信息"))
                {
                    if (InputImageCodeCallbackHandler != null)
                    {
                        InputImageCodeCallbackHandler(true, string.Empty);
                        InputImageCodeCallbackHandler = null;
                    }
                    // A username cookie is set for the whole domain before the member page is
                    // loaded.
                    PostHelper.SetCookie("/", ".beihaidc.com", "username", CurrentSiteUser.UserName);
                    resp = PostHelper.DownloadString("http://www.beihaidc.com/manage.php");
                    Openlab.Utils.Html.HtmlDocument doc = Openlab.Utils.Html.HtmlDocument.Create(resp);
                    // Every link is scanned without stopping, so the last link with each caption
                    // wins. If neither caption is found, the default sell and rent addresses stay.
                    foreach (Openlab.Utils.Html.HtmlElement ele in doc.GetElementsByTagName("a"))
                    {
                        if (CrawlHelper.ContainsString(ele.Text, "发布出售信息"))//发布出售房源
                        {
                            this.sellUrl = GetContextUrl(PostHelper.Url, ele.GetAttributeString("href", string.Empty));
                        }
                        else if (CrawlHelper.ContainsString(ele.Text, "发布出租信息"))//发布出租房源
                        {
                            this.rentUrl = GetContextUrl(PostHelper.Url, ele.GetAttributeString("href", string.Empty));
                        }
                    }
                   // A second username cookie, under another name, is added before success is
                   // reported.
                   PostHelper.SetCookie(new Cookie("BhhtfwxCyDusername", CurrentSiteUser.UserName, "/", ".beihaidc.com"));
                     LoginCallback(true, string.Empty);
                }
                else
                {
                    //验证码
                    string msg = GetErrorMsg(resp, "SubmitLogin");
                    // Only a message that mentions the captcha keeps login open: the prompt is
                    // told to ask again and LoginCallback is not called. If no captcha handler is
                    // pending, even such a message takes the failure branch.
                    if (msg.Contains("验证码") && InputImageCodeCallbackHandler != null)
                    {
                        InputImageCodeCallbackHandler(false, msg);
                        InputImageCodeCallbackHandler = null;
                    }
                    else
                    {//不是验证码错误关闭验证码窗口
                        if (InputImageCodeCallbackHandler != null)
                        {
                            InputImageCodeCallbackHandler(true, string.Empty);
                            InputImageCodeCallbackHandler = null;
                        }
                        LoginCallback(false, msg);
                    }
                }
            }
            else
            {
                // With no reply, any open prompt is closed first, and then login fails with the
                // network message.
                if (InputImageCodeCallbackHandler != null)
                {
                    InputImageCodeCallbackHandler(true, string.Empty);
                    InputImageCodeCallbackHandler = null;
                }
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        public override Image ReGetImageCode()
        {
            string imgUrl = "http://www.beihaidc.com/checkcode.php";
            return PostHelper.GetImage(imgUrl, imgUrl);
        }

        public override void ReGetImageCode(Action<Image> callback)
        {
            // Delivers the same picture as the parameterless overload, synchronously through the
            // callback.
            callback(ReGetImageCode());
        }

        public override void InputImageCodeCallback(string imageCode, Action<bool, string> callback)
        {
            // The callback must be stored before SubmitLogin runs, because SubmitLogin reads and
            // clears InputImageCodeCallbackHandler.
            InputImageCodeCallbackHandler = callback;
            SubmitLogin(imageCode);
        }

        /// <summary>
        /// Logs the whole reply, then looks for a readable message in this order: the first h2
        /// heading with line breaks and spaces removed, the text of a JavaScript alert, the whole
        /// body when it is under 50 characters, the text between a paragraph tag and a line break,
        /// and finally the generic form error. Each step runs only while the message is still
        /// empty.
        /// </summary>
        private string GetErrorMsg(string body, string tag)
        {
            string msg = null;
            LogManager.Error(Tag + tag + body);
            Openlab.Utils.Html.HtmlDocument doc = Openlab.Utils.Html.HtmlDocument.Create(body);
            foreach (Openlab.Utils.Html.HtmlElement ele in doc.GetElementsByTagName("h2"))
            {
               msg =  ele.Text.Trim().Replace("\r\n","").Replace(" ","");
                break;
            }

            if (string.IsNullOrEmpty(msg))
            {
                CrawlHelper.TrySubString(body, "alert('", "'", ref msg);
            }
            if (string.IsNullOrEmpty(msg) && body.Length < 50)
            {
                msg = body;
            }
            if (string.IsNullOrEmpty(msg))
            {
                CrawlHelper.TrySubString(body, "<p>", "<br/>", ref msg);
            }
            if (string.IsNullOrEmpty(msg))
            {
                msg = StringResource.FormError;
            }
            return msg;
        }

        public override bool CheckLogin()
        {
            // Delegates to the base check with the sell form address and the estate-name label
            // that this form shows.
            return base.CheckLogin(sellUrl, "小区名称");
        }


        ///获取地区基本信息
        private void GetAreaInfo()
        {

        }

        #endregion

        #region HousePost 成员


        /// <summary>
        /// Downloads the sale (ESF) or rent add form and fills each table row by its label. It then
        /// attaches up to four pictures and posts the form. On success it reads the new listing's
        /// link and id from the management list. Every path ends in either ItemPostStop with a
        /// success status or PostNext with a message.
        /// </summary>
        protected override void PostHouseData()
        {
            string format = null;
            format = "http://www.beihaidc.com/manage.php?action=manage&catid={0}";//出售 http://www.beihaidc.com/manage.php?action=manage&catid=38 
            //                出租 http://www.beihaidc.com/manage.php?action=manage&catid=41
            if (CurrentHouseData.DataType == HouseDataType.ESF)
            {
                this.CurUrl = sellUrl;
            }
            else
            {
                this.CurUrl = rentUrl;
            }
            // format becomes the management list for the same catid as the chosen add form; for
            // example, an add address with catid=41 gives the list for catid=41.
            format = string.Format(format, HouseHelper.Instance.GetUrlParamByName(this.CurUrl, "catid"));
            string resp = PostHelper.DownloadString(this.CurUrl, this.CurUrl);
            if (!string.IsNullOrEmpty(resp))
            {
                // The page counts as the add form only when it shows an estate or village name
                // label. Otherwise it is handled as an error page.
                if (resp.Contains("小区名称") ||resp.Contains("中村名称"))
                {                 
                    // Only the form that GetFormHtmlByIndex returns for index 2 becomes curPage,
                    // so only its fields are posted.
                    string body = HousePostWebPage.GetFormHtmlByIndex(resp, 2);
                    curPage = HousePostWebPage.Create(body);
                    foreach (var ele in curPage.Form.GetElementsByTagName("tr"))
                    {
                        // The label comes from the row's th cell if it has one, else from the
                        // whole row text. Ordinary, non-breaking and full-width spaces are removed
                        // before matching.
                        string eleName = null;
                        var nameEles = ele.GetElementsByTagName("th");
                        if (nameEles.Count > 0)
                        {
                            eleName = nameEles[0].Text;
                        }
                        else
                        {
                            eleName = ele.Text;
                        }
                        eleName = eleName.Replace(" ", "").Replace("\u00A0", "").Replace("\u3000", "");
                        // Branches are tried in order and the first label match wins, so the order
                        // matters where labels share words, such as the two contact rows further
                        // down.
                        if (eleName.Contains("小区名称") || eleName.Contains("城中村名称"))//小区名称
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            // The estate name is passed through CrawlHelper.SubString with a
                            // length of 15.
                            curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CurrentHouseData.AreaName, 15));
                        }
                        else if (eleName.Contains("地区"))//地区
                        {
                            var inputs = ele.GetElementsByTagName("select");
                            // District ids are fixed. The first district name that
                            // CrawlHelper.ContainsString matches against Wymc supplies the id, and
                            // the id stays 1 when none matches.
                            var dicDiqu = new Dictionary<string, string>();

                            dicDiqu["海城区"] = "1";
                            dicDiqu["银海区"] = "2";
                            dicDiqu["铁山港"] = "3";
                            dicDiqu["合浦县"] = "4";
                            string diquId = "1";
                            foreach (KeyValuePair<string, string> diqu in dicDiqu)
                            {
                                if (CrawlHelper.ContainsString(diqu.Key, this.CurrentHouseData.Wymc))
                                {
                                    diquId = diqu.Value;
                                    break;
                                }
                            }
                            // The select is set by its field name rather than through the row's
                            // element.
                            curPage.SetValue("info[areaid]", diquId);
                        }
                        else if (eleName.Contains("房源地址"))//房源地址
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            curPage.SetFieldValue(inputs[0], CurrentHouseData.Address);
                        }
                        else if (eleName.Contains("物业类型"))//物业类型
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            // Both the property-type row and the building-structure row pick the
                            // radio whose following text matches SubTypeName.
                            curPage.SelectRadioByNextText(inputs[0], CurrentHouseData.SubTypeName, 0);
                        }

                        else if (eleName.Contains("建筑结构"))//建筑结构
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            curPage.SelectRadioByNextText(inputs[0], CurrentHouseData.SubTypeName, 0);
                        }
                        else if (eleName.Contains("朝向"))//朝向
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            curPage.SelectRadioByNextText(inputs[0], CurrentHouseData.ShortHouseOri, 0);
                        }
                        else if (eleName.Contains("面积"))//面积
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            curPage.SetFieldValue(inputs[0], CurrentHouseData.BuildArea.ToString());
                        }

                        else if (eleName.Contains("付款方式"))//付款方式
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            string payName = "季付";
                            // A payment count of 6 maps to half-yearly and 12 to yearly. Any other
                            // count keeps quarterly.
                            switch (CurrentHouseData.RentData.Payment.PayNum)
                            {
                                case 6: payName = "半年付";
                                    break;
                                case 12: payName = "年付";
                                    break;
                            }
                            curPage.SelectRadioByNextText(inputs[0], payName, 2);
                        }

                        else if (eleName.Contains("租赁押金"))//租赁押金
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            string payName = "面议";
                            // Deposit counts 1, 2, 3, 6 and 12 map to their options. 4, 5 and any
                            // other count keep the negotiable option.
                            switch (CurrentHouseData.RentData.Payment.DepositNum)
                            {
                                case 1: payName = "一月租金";
                                    break;
                                case 2: payName = "二月租金";
                                    break;
                                case 3: payName = "一季租金";
                                    break;
                                case 6: payName = "半年租金";
                                    break;
                                case 12: payName = "一年租金";
                                    break;
                                    case 4: break;
                                    case 5: break;
                   
                            }
                            curPage.SelectRadioByNextText(inputs[0], payName, 2);
                        }

                        else if (eleName.Contains("单价/"))//单价 
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            //单价 | 元/平米
                            float danjia = this.CurrentHouseData.Price * 10000 / this.CurrentHouseData.BuildArea;
                            curPage.SetFieldValue(inputs[0], ((int)danjia).ToString());
                        }
                        else if (eleName.Contains("出售价格") || eleName.Contains("月租金"))//出售价格
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            // The sale price row and the monthly rent row both take Price
                            // unchanged.
                            curPage.SetFieldValue(inputs[0], CurrentHouseData.Price.ToString());
                        }
                        else if (eleName.Contains("房间"))
                        {
                            var inputs = ele.GetElementsByTagName("select");
                            // The count goes through CrawlHelper.CovertIntToToUpper, the unit
                            // character is appended, and the option is picked by that text. The
                            // hall, balcony, kitchen and toilet rows below follow the same
                            // pattern.
                            curPage.SetSelectByText(inputs[0], CrawlHelper.CovertIntToToUpper(CurrentHouseData.HouseType.RoomCount) + "房", 1);
                        }
                        else if (eleName.Contains("厅"))
                        {
                            var inputs = ele.GetElementsByTagName("select");
                            curPage.SetSelectByText(inputs[0], CrawlHelper.CovertIntToToUpper(CurrentHouseData.HouseType.OfficeCount) + "厅", 1);
                        }
                        else if (eleName.Contains("阳"))
                        {
                            var inputs = ele.GetElementsByTagName("select");
                            curPage.SetSelectByText(inputs[0], CrawlHelper.CovertIntToToUpper(CurrentHouseData.HouseType.BalconyCount) + "阳", 1);
                        }
                        else if (eleName.Contains("厨房"))
                        {
                            var inputs = ele.GetElementsByTagName("select");
                            curPage.SetSelectByText(inputs[0], CrawlHelper.CovertIntToToUpper(CurrentHouseData.HouseType.CookroomCount) + "厨", 1);
                        }
                        else if (eleName.Contains("卫生间"))
                        {
                            var inputs = ele.GetElementsByTagName("select");
                            curPage.SetSelectByText(inputs[0], CrawlHelper.CovertIntToToUpper(CurrentHouseData.HouseType.ToiletCount) + "卫", 1);
                        }

                        else if (eleName.Contains("配套设施"))
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            // Facilities from RentData.HouseHave are ticked starting at the row's
                            // first checkbox. Shops and offices also get their base services
                            // ticked starting at the fourth input.
                            curPage.SelectedCheckboxByNextText(inputs[0], this.CurrentHouseData.RentData.HouseHave);

                            if (this.CurrentHouseData.SubType == HouseDataSubType.Shop)
                            {
                                curPage.SelectedCheckboxByNextText(inputs[3], this.CurrentHouseData.ShopData.BaseService);
                            }
                            else if (this.CurrentHouseData.SubType == HouseDataSubType.Office)
                            {
                                curPage.SelectedCheckboxByNextText(inputs[3], this.CurrentHouseData.OfficeData.BaseService);
                            }
                        }
                        else if (eleName.Contains("房源简介"))
                        {
                            var inputs = ele.GetElementsByTagName("textarea");
                            curPage.SetFieldValue(inputs[0], CurrentHouseData.Content);
                        }

                        else if (eleName.Contains("联系电话"))
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            // The contact phone and name come from the logged-in agent, not from
                            // the listing.
                            curPage.SetFieldValue(inputs[0], this.MobileNo);
                        }

                        else if (eleName.Contains("联系人"))
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            curPage.SetFieldValue(inputs[0], this.DisplayName);
                        }
                        else if (eleName.Contains("总楼层"))
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseFloor.FloorNum.ToString());
                        }
                        else if (eleName.Contains("所在楼层"))
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseFloor.ProFloor.ToString());
                        }
                        else if (eleName.Contains("装修程度"))
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            // Two fitment short names are mapped onto this site's option wording.
                            // Any other value picks the radio as it is.
                            string fitmentTypeName = CurrentHouseData.ShortGanjiFitmentType;
                            switch (fitmentTypeName)
                            {
                                case "简": fitmentTypeName = "一";
                                    break;
                                case "精":
                                    fitmentTypeName = "高";
                                    break;
                            }

                            curPage.SelectRadioByNextText(inputs[0], fitmentTypeName, 0);
                        }

                        else if (eleName.Contains("建筑年代"))
                        {
                            var inputs = ele.GetElementsByTagName("input");
                            curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseAge.ToString());
                        }
                    }
                    // At most the first four images are attached, numbered from 1 as fy_pic[1] to
                    // fy_pic[4], each with a description field that carries its title. A listing
                    // without images adds none.
                    var imgs = this.CurrentHouseData.AllImages;

                    if (imgs.Count > 4)
                    {
                        imgs = imgs.GetRange(0, 4);
                    }
                    int index = 1;
                    foreach (var im in imgs)
                    {
                        FileTextField imgField = new FileTextField(null, im, "fy_pic[" + index + "]", "image/pjpeg");
                        curPage.AddField(imgField);
                        curPage.SetValue("fy_pic_description[" + index + "]", im.Title);
                        index++;
                    }
                    // The calling thread blocks for 20 seconds before the form is sent.
                    System.Threading.Thread.Sleep(20000);
                    // The reset and preview controls are removed so they are not sent with the
                    // form, and the pos coordinate fields are sent empty.
                    curPage.Remove("reset");
                    curPage.Remove("preview");
                    curPage.SetValue("pos.x","");
                    curPage.SetValue("pos.y", "");
                    curPage.SetValue("pos.z", "");
                    string actionUrl = GetContextUrl(this.CurUrl, curPage.Form.GetAttributeString("action", string.Empty));
                    // Fields and images go out in one upload to the form action, which is resolved
                    // against the add-form address. resp is replaced by the reply.
                    PostHelper.UploadImages(actionUrl, this.CurUrl, curPage, null, ref resp);
                    // Only this text in the reply counts as success. Any other reply is reported
                    // through GetErrorMsg, no reply as a network failure, and the next item is posted.
                    if (resp != null && resp.Contains("发布成功"))
                    {
                        // The management list is read and its first link ending in .html is taken
                        // as the new listing. The id is what HouseIdHelper.Substring cuts between
                        // a slash and a dot. With no such link, the status carries a null url and
                        // id.
                        resp = PostHelper.DownloadString(format);
                        string url = null;
                        string thirdID = null;
                        string infoBody = HousePostWebPage.GetFormHtmlByIndex(resp, 2);
                        Openlab.Utils.Html.HtmlDocument infoDoc = Openlab.Utils.Html.HtmlDocument.Create(infoBody);
                        foreach (var a in infoDoc.GetElementsByTagName("a"))
                        {
                            var href = a.GetAttributeString("href", string.Empty);
                            if (href.EndsWith(".html"))
                            {
                                url = GetContextUrl(CurUrl, href);
                                thirdID = HouseIdHelper.Substring(url, '/', '.');
                                break;
                            }
                        }
                        ItemPostStop(HousePostStatus.Create(true, url, thirdID));
                    }
                    else
                    {
                        string msg = resp == null ? "请确认网络连接是否正确，并且检查服务是否打开" : GetErrorMsg(resp, "PostHouseData 2:");
                        PostNext(msg);
                    }
                }
                else
                {
                    // Without the form labels, an error message is drawn from the page itself and
                    // posting moves on to the next listing.
                    string msg = GetErrorMsg(resp, "PostHouseData：");
                    PostNext(msg);
                }
            }
            else
            {
                PostNext("请确认网络连接是否正确，并且检查服务是否打开");
            }
        }
        #endregion
    }
}

/*
 * Logs in to a property-listing website and publishes one sale or rental listing through its
 * ASP.NET web forms, as overrides of HousePostBase. LoginProc fills and posts the login form, and
 * LoginEx then opens a few follow-up pages. PostHouseData downloads the publish page, may post it
 * back once or twice so the server reloads it for the user's city and property subtype, and then
 * calls FillForm. FillForm calls GetAreaInfo, fills the form row by row from each row's label
 * text, uploads images, submits the form and reports the result through ItemPostStop or PostNext.
 * The parsed form in curPage, its raw HTML in curBody and the control-name prefix in controlHeader
 * are shared state: PostHouseData sets them, and FillForm and UploadImage read them.
 */
using System;
using Openlab.Utils.Html;
using System.Collections.Generic;

namespace HouseClient
{
    /// <summary>
    /// 住朋二手房发布接口
    /// 注意：因为住朋的表单隐藏字段太难处理，所以采用和甘果相同的方法直接post被调用方法，这个方法方便维护
    /// </summary>
    public class ZupengPost : HousePostBase
    {
        /// <summary>
        /// Prefix for error log entries written by GetErrorMsg and FillForm; the name of the
        /// calling step follows it.
        /// </summary>
        private string Tag = "ZupengPost.";
        /// <summary>
        /// Login page. LoginEx also resolves a relative path against it and passes it along with
        /// its follow-up downloads.
        /// </summary>
        private string loginUrl = "http://my.zp365.com/login/login.aspx";
        /// <summary>
        /// PostHouseData uses this page for 整租 data. Its text also sets the isEsf flag in FillForm
        /// and GetAreaInfo, which is false only when it contains myesf.
        /// </summary>
        private string sellUrl = "http://my.zp365.com/newesf/SellHouse.aspx";
        /// <summary>
        /// PostHouseData uses this page for every data type other than 整租.
        /// </summary>
        private string rentUrl = "http://my.zp365.com/newesf/RentHouse.aspx";

        /// <summary>
        /// Parsed form being filled. It is replaced after each postback or upload reply, and
        /// FindField, UploadImages, GetAreaInfo and FillForm all work on it.
        /// </summary>
        private HousePostWebPage curPage = null;
        /// <summary>
        /// Name prefix of the server controls, such as ctl00$ContentPlaceHolder1$. PostHouseData
        /// derives it, and it is an empty string when it cannot be found.
        /// </summary>
        private string controlHeader = null;
        /// <summary>
        /// Raw HTML of the latest publish page. UploadImage searches it for its uploader settings.
        /// </summary>
        private string curBody = null;
        /// <summary>
        /// Site id used in the area lookups. It starts as "1" and is replaced by the value of the
        /// selected city option.
        /// </summary>
        private string siteId = "1";
        /// <summary>
        /// Address and community name found by GetAreaInfo. When set, FillForm uses them in place
        /// of the house data's own fields.
        /// </summary>
        private string address = null;
        private string communityName = null;

        //发房的时候是否已经选择了小区
        private string xqId = null;

        /// <summary>
        /// Gives UTF-8 to the base class as the page encoding. GetAreaInfo switches it to gb2312
        /// for a single request only.
        /// </summary>
        public ZupengPost()
            : base(System.Text.Encoding.UTF8)
        {
        }

        /// <summary>
        /// Login in two attempts. It fills the login form and posts it, and if the reply lacks the
        /// marker 成功登录 it posts the same form again with the u_Name and hsel fields added. The
        /// outcome goes to LoginCallback, and an empty reply is reported as a network problem.
        /// </summary>
        protected override void LoginProc()
        {
            string body = this.PostHelper.DownloadString(loginUrl);
            // CurUrl must be set here, because the form's action attribute is resolved against it
            // below.
            this.CurUrl = loginUrl;
            if (!string.IsNullOrEmpty(body))
            {
                curPage = HousePostWebPage.Create(body);
                string text;
                List<HtmlElement> eles;
                // List items are matched by the end of their label: 名： for the user name and 码：
                // for the password. The first input inside each matching item is filled.
                foreach (HtmlElement ele in curPage.Form.GetElementsByTagName("li"))
                {
                    text = ele.Text;
                    //登录名：
                    if (text.Contains("名："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SetFieldValue(eles[0], CurrentSiteUser.UserName);
                    }
                    //登录密码：
                    else if (text.Contains("码："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SetFieldValue(eles[0], CurrentSiteUser.Password);
                    }
                }
                // Target of both login posts. It is the form's action attribute resolved relative
                // to the login page.
                string url = HousePostBase.GetContextUrl(this.CurUrl, curPage.Form.GetAttributeString("action", string.Empty));
                // These named fields are also set directly, so the credentials are sent even when
                // the label search above finds no list items.
                curPage.SetValue("ctl00$Con$PassPort", CurrentSiteUser.UserName);
                curPage.SetValue("ctl00$Con$u_Pass", CurrentSiteUser.Password);
                // Click coordinates for an image submit button. A browser posts name.x and name.y
                // for the image button that was pressed.
                curPage.SetValue("ctl00$ContentPage$ImageButtonOwner1.x", "67");
                curPage.SetValue("ctl00$ContentPage$ImageButtonOwner1.y", "10");
                // body is overwritten with the reply to the post.
                PostHelper.PostForm(url, curPage, ref body);
                if (!string.IsNullOrEmpty(body))
                {
                    if (body.Contains("成功登录"))
                    {
                        // LoginEx runs before the success callback, so the follow-up pages are
                        // already loaded when the caller is notified.
                        LoginEx(body);
                        LoginCallback(true, string.Empty);
                    }
                    else
                    {
                        // The second attempt keeps every value from the first post in curPage and
                        // adds these two fields.
                        curPage.SetValue("ctl00$Con$u_Name", CurrentSiteUser.UserName);
                        curPage.SetValue("ctl00$Con$hsel", "1");
                        PostHelper.PostForm(url, curPage, ref body);
                        if (body.Contains("成功登录"))
                        {
                            LoginEx(body);
                            LoginCallback(true, string.Empty);
                        }
                        else
                        {
                            // The whole failed reply is logged, and the user sees the message
                            // GetErrorMsg extracts from it.
                            string msg = GetErrorMsg(body, "LoginProc");
                            LoginCallback(false, msg);
                        }
                    }
                }
                else
                {
                    LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
                }
            }
            else
            {
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        /// <summary>
        /// Runs after a successful login. It opens the add-listing page, then requests each
        /// external script referenced by the login reply, then the main page.
        /// </summary>
        private void LoginEx(string body)
        {
            this.PostHelper.DownloadString(HousePostBase.GetContextUrl(loginUrl, "/newesf/addESF.aspx?type=1"));
            HtmlDocument doc = HtmlDocument.Create(body);
            string script = null;
            foreach (HtmlElement ele in doc.GetElementsByTagName("script"))
            {
                // Inline scripts have no src, so the address is taken instead from an
                // encodeURI('…') argument in the script text, if there is one.
                script = ele.GetAttributeString("src", string.Empty);
                if (string.IsNullOrEmpty(script))
                {
                    //这个是为了获取住朋的登陆完成之后会弹广播，不知道有没有用
                    CrawlHelper.TrySubString(ele.Text, "encodeURI('", "'", ref script);
                }
                if (!string.IsNullOrEmpty(script) && script.StartsWith("http://"))
                {
                    this.PostHelper.DownloadString(script, this.loginUrl);
                }
            }

            // The main page is requested last, with loginUrl passed as the second argument like
            // the script requests.
            this.PostHelper.DownloadString("http://my.zp365.com/mainpage.aspx", this.loginUrl);
        }

        /// <summary>
        /// Logs the full reply and returns a message for the user. The message is the text inside
        /// the first altbox('…') call, or, if there is none, a note about binding (通行证) or the
        /// generic login error resource. The tag names the calling step in the log.
        /// </summary>
        private string GetErrorMsg(string body, string tag)
        {
            string content = null;
            LogManager.Error(Tag + tag + ":" + body);
            CrawlHelper.TrySubString(body, "altbox('", "'", ref content);
            if (string.IsNullOrEmpty(content))
            {
                if (body.Contains("通行证"))
                {
                    content = "首次登陆需要绑定通行证才能登陆";
                }
                else
                {
                    content = StringResource.LoginErrorUser;
                }
            }
            return content;
        }

        private void UploadImages()
        {
            // Sends the form again as a multipart upload with six image slots, saleImgRoom1 to
            // saleImgRoom6, and replaces curPage with the page the server returns.
            string url = HousePostBase.GetContextUrl(this.CurUrl, curPage.Form.GetAttributeString("action", string.Empty));
            // Nothing is sent when the listing has no images.
            if (this.CurrentHouseData.Images != null && this.CurrentHouseData.Images.Count > 0)
            {
                HousePostWebPage webPage = new HousePostWebPage();
                // GetRange over the whole list builds a separate list, so the loop below indexes a
                // list apart from the house data's own list.
                List<HouseImage> upImgs = this.CurrentHouseData.Images.GetRange(0, this.CurrentHouseData.Images.Count);
                // The current form's fields are copied first, so the upload carries the same form
                // state as the page.
                foreach (var item in curPage.Fields)
                {
                    webPage.AddField(item);
                }
                webPage.SetValue("upsaleImgRoom", "上传室内图");
                // i runs from 1 to 6, and slot i gets image i-1 when that image exists. For
                // example, with 2 images, slots 1-2 carry files as image/pjpeg and slots 3-6 are
                // sent empty as application/octet-stream.
                for (int i = 1; i < 7; i++)
                {
                    HouseImage img = null;
                    string contentType = null;
                    if (upImgs.Count > i - 1)
                    {
                        contentType = "image/pjpeg";
                        img = upImgs[i - 1];
                        curPage.SetValue("txt_ImgRoomDescription" + i, img.Title);
                    }
                    else
                    {
                        contentType = "application/octet-stream";
                        curPage.SetValue("txt_ImgRoomDescription" + i, string.Empty);
                    }
                    // img stays null for an empty slot, so every one of the six slots is still
                    // posted.
                    FileTextField imgField = new FileTextField(null, img, "saleImgRoom" + i, contentType);
                    webPage.AddField(imgField);
                }
                string body = null;
                webPage.SetValue("saleimg", string.Empty);
                // upImgSale is removed and upsaleImgRoom is given a value, so the room-image
                // button is the one the server sees as pressed.
                webPage.Remove("upImgSale");
                PostHelper.UploadImages(url, this.CurUrl, webPage, null, ref body);
                // An empty reply leaves curPage as it was.
                if (!string.IsNullOrEmpty(body))
                {
                    this.curPage = HousePostWebPage.Create(body);
                }
            }
        }

        public override bool CheckLogin()
        {
            // Calls the base check with the sale page and the label 房源类型. PostHouseData uses the
            // same label to recognise the publish form.
            return CheckLogin(this.sellUrl, "房源类型");
        }

        /// <summary>
        /// Loads the publish page and handles its cases in order: a 提示 dialog in the last script, a
        /// request to bind a phone number, the form itself, and anything else. Only the form case
        /// goes on to FillForm.
        /// </summary>
        protected override void PostHouseData()
        {
            // 整租 data goes to sellUrl, and every other data type to rentUrl.
            string url = this.CurrentHouseData.DataType == HouseDataType.整租 ? this.sellUrl : this.rentUrl;
            this.CurUrl = url;
            string body = this.PostHelper.DownloadString(url, url);
            if (!string.IsNullOrEmpty(body))
            {
                HtmlDocument doc = HtmlDocument.Create(body);
                List<HtmlElement> scripts = doc.GetElementsByTagName("script");
                // Assumes the page has at least one script element. With none, the index is -1 and
                // the list indexer throws ArgumentOutOfRangeException.
                HtmlElement lastScript = scripts[scripts.Count - 1];
                //说明要发布信息了
                if (lastScript.Text.Contains("'提示'") || lastScript.Text.Contains("\"提示\""))
                {
                    // The dialog text is taken from after content: up to the next ', or the whole
                    // script is used when that pattern is missing. It goes to PostNext, and the
                    // form is not filled.
                    string content = null;
                    if (!CrawlHelper.TrySubString(lastScript.Text, "content:", "',", ref content))
                    {
                        content = lastScript.Text;
                    }
                    PostNext(content);
                }
                else if (body.Contains("绑定手机号"))
                {
                    this.PostNext("请您登录住朋网绑定手机号");
                }
                else if (body.Contains("房源类型"))
                {
                    // 房源类型 on the page marks the publish form itself.
                    this.curPage = HousePostWebPage.Create(body);
                    this.curBody = body;
                    this.controlHeader = null;
                    // The first getElementById id in the page gives the control prefix. For
                    // example, ctl00_ContentPlaceHolder1_Room is cut after its last underscore and
                    // its underscores become $, giving ctl00$ContentPlaceHolder1$. An id without
                    // an underscore gives an empty prefix, because LastIndexOf returns -1.
                    if (CrawlHelper.TrySubString(this.curBody, "document.getElementById(\"", "\"", ref this.controlHeader))
                    {
                        int index = this.controlHeader.LastIndexOf("_");
                        this.controlHeader = this.controlHeader.Substring(0, index + 1).Replace("_", "$");
                    }
                    else
                    {
                        this.controlHeader = string.Empty;
                    }

                    //问题单中出现在北京，所以这里必须要做出相应的处理
                    if (HouseGlobal.CurrentUser.City != "南宁")
                    {
                        // For cities other than 南宁, the site selector is set to the user's city
                        // and the form is posted back with __EVENTTARGET naming it, so the server
                        // returns the form for that city.
                        TextField field = this.curPage.GetFieldByName(this.controlHeader + "webSite");
                        if (field != null)
                        {
                            curPage.SetSelectByText(field.Ele, HouseGlobal.CurrentUser.City, 0);
                            curPage.SetValue("__EVENTTARGET", this.controlHeader + "webSite");
                            url = HousePostBase.GetContextUrl(this.CurUrl, curPage.Form.GetAttributeString("action", string.Empty));
                            // siteId takes the chosen option's value before the postback, and
                            // GetAreaInfo and the area rows use it later.
                            this.siteId = field.FieldValue;
                            this.PostHelper.PostForm(url, this.CurUrl, curPage, null, ref body);
                            // If the postback reply is empty, the form from before the postback is
                            // kept.
                            if (!string.IsNullOrEmpty(body))
                            {
                                this.curPage = HousePostWebPage.Create(body);
                                this.curBody = body;
                            }
                        }
                    }

                    if (this.CurrentHouseData.SubType != HouseDataSubType.普通住宅)
                    {
                        // Subtypes other than 普通住宅 cause the same kind of postback on the
                        // HouseType selector, so the server reloads the form with that subtype's
                        // fields.
                        TextField field = this.curPage.GetFieldByName(this.controlHeader + "HouseType");
                        if (field != null)
                        {
                            this.curPage.SetSelectByText(field.Ele, this.CurrentHouseData.SubTypeName);
                            this.curPage.SetValue("__EVENTTARGET", this.controlHeader + "HouseType");
                            url = HousePostBase.GetContextUrl(CurUrl, curPage.Form.GetAttributeString("action", string.Empty));
                            this.PostHelper.PostForm(url, this.CurUrl, curPage, null, ref body);
                            if (!string.IsNullOrEmpty(body))
                            {
                                this.curPage = HousePostWebPage.Create(body);
                                this.curBody = body;
                            }
                        }
                    }

                    // FillForm goes on with curPage and curBody as the postbacks left them.
                    this.FillForm();
                }
                else
                {
                    // Any other page is logged and reported with the message from GetErrorMsg.
                    string msg = this.GetErrorMsg(body, "PostHouseData");
                    this.PostNext(msg);
                }
            }
            else
            {
                this.PostNext("请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        /// <summary>
        /// Fills the form in curPage, uploads images for it and submits it, then reports the
        /// outcome: ItemPostStop on success, PostNext otherwise. It relies on curPage, curBody,
        /// controlHeader and siteId as PostHouseData set them.
        /// </summary>
        private void FillForm()
        {
            // isEsf chooses between two form variants below. It is false only when sellUrl
            // contains myesf.
            bool isEsf = !this.sellUrl.Contains("myesf");
            string text;
            List<HtmlElement> eles;
            TextField field;
            string result, buildId, commId;
            HousePostWebPage rootRequest;
            string strVal;
            HousePostWebPage cityRequest;
            string rootId, cityId;
            HouseType ht;
            List<string> HaveList, selList;
            int roll;
            string roomStr, floorStr;

            // Must run before the row loop, because it sets communityName and address, which the
            // name, address and facilities rows use first.
            this.GetAreaInfo();

            //1，表单填充
            //首先填充站点，发布物业类型
            foreach (HtmlElement ele in this.curPage.Form.GetElementsByTagName("tr"))
            {
                text = ele.Text;
                if (!string.IsNullOrEmpty(text))
                {
                    // Plain, no-break and ideographic spaces are removed, so a spaced label such
                    // as 站 点： still matches.
                    text = text.Replace(" ", "").Replace("\u00A0", "").Replace("\u3000", "");
                    //站点
                    if (text.Contains("站点："))
                    {
                        eles = ele.GetElementsByTagName("select");
                        // Selects the user's city and records the chosen option's value as siteId
                        // for the area lookups.
                        curPage.SetSelectByText(eles[0], HouseGlobal.CurrentUser.City, 0);
                        field = curPage.GetFieldByHtmlElement(eles[0]);
                        siteId = field.FieldValue;
                    }
                    //房源类型
                    else if (text.Contains("房源类型："))
                    {
                        //在芜湖这里是input，在郑州这里是select，所以这里以input的数量来判断
                        eles = ele.GetElementsByTagName("input");
                        // More than four inputs in the row means the type is a set of radio
                        // buttons; otherwise it is a select list.
                        if (eles.Count > 4)
                        {
                            curPage.SelectRadioByNextText(eles[0], CurrentHouseData.SubTypeName, 0);
                        }
                        else
                        {
                            eles = ele.GetElementsByTagName("select");
                            curPage.SetSelectByText(eles[0], CurrentHouseData.SubTypeName, 0);
                        }
                    }
                    //房源名称：自有房源或者小区名称
                    else if (text.Contains("房源名称：") || text.Contains("小区名称："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        if (!string.IsNullOrEmpty(this.communityName))
                        {
                            curPage.SetFieldValue(eles[0], this.communityName);
                        }
                        else
                        {
                            curPage.SetFieldValue(eles[0], CurrentHouseData.AreaName);
                        }
                    }
                    //地址
                    else if (text.Contains("地址："))
                    {
                        eles = ele.GetElementsByTagName("select");
                        // Two or more selects means a two-level area picker. The top level is
                        // looked up with siteId followed by |, and the second level with the
                        // chosen buildId. The pair is written as buildId,commId into the first
                        // input, for example 12,345, and the address goes into the second input.
                        if (eles.Count > 1)
                        {
                            result = this.PostHelper.DownloadString("http://my.zp365.com/newesf/servers/server.ashx?fn=GetAreas&pid=" + this.siteId + "|");
                            eles = ele.GetElementsByTagName("input");
                            if (!string.IsNullOrEmpty(result))
                            {
                                buildId = SelectListByDoc(result, CurrentHouseData.Wymc);
                                result = this.PostHelper.DownloadString("http://my.zp365.com/newesf/servers/server.ashx?fn=GetAreas&pid=" + buildId);
                                commId = SelectListByDoc(result, CurrentHouseData.CommName);
                                curPage.SetFieldValue(eles[0], buildId + "," + commId);
                            }
                            curPage.SetFieldValue(eles[1], !string.IsNullOrEmpty(this.address) ? this.address : this.CurrentHouseData.Address);
                        }
                        else
                        {
                            eles = ele.GetElementsByTagName("input");
                            curPage.SetFieldValue(eles[0], !string.IsNullOrEmpty(this.address) ? this.address : this.CurrentHouseData.Address);
                        }
                    }
                    //区域
                    else if (text.Contains("区域："))
                    {
                        // The same two-level lookup as the address row, with buildId,commId
                        // written into the row's first input.
                        if (isEsf)
                        {
                            result = this.PostHelper.DownloadString("http://my.zp365.com/newesf/servers/server.ashx?fn=GetAreas&pid=" + this.siteId + "|");
                            if (!string.IsNullOrEmpty(result))
                            {
                                buildId = SelectListByDoc(result, CurrentHouseData.Wymc);
                                result = this.PostHelper.DownloadString("http://my.zp365.com/newesf/servers/server.ashx?fn=GetAreas&pid=" + buildId);
                                commId = SelectListByDoc(result, CurrentHouseData.CommName);
                                eles = ele.GetElementsByTagName("input");
                                curPage.SetFieldValue(eles[0], buildId + "," + commId);
                            }
                        }
                        else
                        {
                            // The other variant uses two JSON posts. getList returns the top level
                            // for a strID taken from the row's script or, failing that, from the
                            // webSite field. getCity returns the second level for the chosen
                            // rootID.
                            rootRequest = new HousePostWebPage();
                            strVal = null;
                            if (!CrawlHelper.TrySubString(text, ".getElementById(\"AreaRoot\"),", ")", ref strVal))
                            {
                                strVal = curPage.GetFieldByName("webSite").FieldValue;
                            }
                            rootRequest.AddField(new TextField("a", "{\"strID\":" + strVal + "}", TextFieldType.Text));
                            result = null;
                            Dictionary<string, string> jsonHeaders = new Dictionary<string, string>();
                            jsonHeaders["Content-Type"] = "application/json; charset=utf-8";
                            PostHelper.PostForm("http://my.zp365.com/myesf/AreaList.asmx/getList", CurUrl, rootRequest, jsonHeaders, ref result);
                            if (!string.IsNullOrEmpty(result))
                            {
                                // A reply that starts with a quote is taken as a JSON string, and
                                // its first and last characters are removed before
                                // SelectListByText splits it.
                                if (result.StartsWith("\""))
                                {
                                    result = result.Substring(1, result.Length - 2);
                                }
                                rootId = SelectListByText(result, CurrentHouseData.Wymc);
                                cityRequest = new HousePostWebPage();
                                cityRequest.AddField(new TextField("11", "{\"rootID\":\"" + rootId + "\"}", TextFieldType.Text));
                                PostHelper.PostForm("http://my.zp365.com/myesf/AreaList.asmx/getCity", CurUrl, cityRequest, jsonHeaders, ref result);
                                if (!string.IsNullOrEmpty(result) && result.StartsWith("\""))
                                {
                                    result = result.Substring(1, result.Length - 2);
                                }
                                // cityId stays 0 when the second reply is empty or when
                                // SelectListByText throws, so HidArea is still set, for example to
                                // 7,0.
                                cityId = "0";
                                if (!string.IsNullOrEmpty(result))
                                {
                                    try
                                    {
                                        cityId = SelectListByText(result, CurrentHouseData.CommName);
                                    }
                                    catch { }
                                }
                                curPage.SetValue("HidArea", rootId + "," + cityId);
                            }
                        }
                    }
                    //户型
                    else if (text.Contains("户型："))
                    {
                        // The counts go into fields named with controlHeader. For example, 3 rooms
                        // and 2 halls set Room to 3 and Parlor to 2.
                        ht = CurrentHouseData.HouseType;
                        curPage.SetValue(this.controlHeader + "Room", ht.RoomCount.ToString());
                        curPage.SetValue(this.controlHeader + "Parlor", ht.OfficeCount.ToString());
                        curPage.SetValue(this.controlHeader + "Toilet", ht.ToiletCount.ToString());
                        curPage.SetValue(this.controlHeader + "Kitchen", ht.CookroomCount.ToString());
                        curPage.SetValue(this.controlHeader + "Balcony", ht.BalconyCount.ToString());

                    }
                    //面积
                    else if (text.Contains("面积："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        //因为有users/bulid_data.aspx这个地方逐幢采集过来的数据
                        if (!string.IsNullOrEmpty(eles[0].GetAttributeString("name", string.Empty)))
                        {
                            // Only an input with a name is filled, because only named fields are
                            // part of the posted form.
                            this.curPage.SetFieldValue(eles[0], CurrentHouseData.BuildArea.ToString());
                        }
                    }
                    //租金
                    else if (text.Contains("租金："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(eles[0], CurrentHouseData.Price.ToString());
                        // When present, the second input is unchecked. With more than four inputs,
                        // the third gets the deposit, DepositNum times Price (2 × 1500 = 3000),
                        // and the fourth gets PayNum.
                        if (eles.Count > 1)
                        {
                            this.curPage.GetFieldByHtmlElement(eles[1]).Checked = false;
                        }
                        if (eles.Count > 4)
                        {
                            this.curPage.SetFieldValue(eles[2], (CurrentHouseData.RentData.Payment.DepositNum * CurrentHouseData.Price).ToString());
                            this.curPage.SetFieldValue(eles[3], CurrentHouseData.RentData.Payment.PayNum.ToString());
                        }
                        //付款方式
                        eles = ele.GetElementsByTagName("select");
                        // The payment method is picked in the row's second select, when the row
                        // has one.
                        if (eles.Count > 1)
                        {
                            this.curPage.SetSelectByText(eles[1], CurrentHouseData.RentData.Payment.ToGanjiVipString(), 2);
                        }
                    }
                    //售价
                    else if (text.Contains("售价："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SetFieldValue(eles[0], CurrentHouseData.Price.ToString());
                        // The second input, if any, is unchecked, and a third input gets the
                        // property fee.
                        if (eles.Count > 1)
                        {
                            this.curPage.GetFieldByHtmlElement(eles[1]).Checked = false;
                            if (eles.Count > 2)
                            {
                                this.curPage.SetFieldValue(eles[2], CurrentHouseData.PropFee.ToString());
                            }
                        }
                    }
                    //单价
                    else if (text.Contains("单价："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        field = this.curPage.GetFieldByHtmlElement(eles[0]);
                        // Unit price to two decimals. A rental Price is divided directly by
                        // BuildArea, while a sale Price is first multiplied by 10000; for example,
                        // a sale at 120 over 100 gives 12000.00.
                        if (field != null)
                        {
                            curPage.SetFieldValue(eles[0], ((CurrentHouseData.DataType == HouseDataType.出租
                                ? CurrentHouseData.Price : CurrentHouseData.Price * 10000) / CurrentHouseData.BuildArea).ToString("F2"));
                        }
                    }
                    //物业费：只有一个物业费价格时
                    else if (text.Contains("物业费：") && !text.Contains("是否包含"))
                    {
                        eles = ele.GetElementsByTagName("input");
                        // The fee is written only when the row has an input that maps to a known
                        // form field.
                        if (eles.Count > 0)
                        {
                            field = this.curPage.GetFieldByHtmlElement(eles[0]);
                            if (field != null)
                            {
                                this.curPage.SetFieldValue(eles[0], CurrentHouseData.PropFee.ToString());
                            }
                        }
                    }
                    //物业费：：是否包含时
                    else if (text.Contains("物业费：") && text.Contains("是否包含"))
                    {
                        eles = ele.GetElementsByTagName("input");
                        // On the variant with an 是否包含 choice, the radio labelled 否 is selected.
                        this.curPage.SelectRadioByNextText(eles[0], "否");
                    }
                    //楼层
                    else if (text.Contains("楼层："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        // ProFloor goes into the row's first input and FloorNum into the second.
                        curPage.SetFieldValue(eles[0], CurrentHouseData.HouseFloor.ProFloor.ToString());
                        curPage.SetFieldValue(eles[1], CurrentHouseData.HouseFloor.FloorNum.ToString());
                    }
                    //物业公司
                    else if (text.Contains("物业公司："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SetFieldValue(eles[0], CurrentHouseData.PropCompany);

                    }
                    //是否可分割
                    else if (text.Contains("可分割："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SelectRadioByNextText(eles[0], CurrentHouseData.IsDivisi ? "可分割" : "不可分割");

                    }
                    //房屋情况
                    else if (text.Contains("房屋情况："))
                    {
                        eles = ele.GetElementsByTagName("select");
                        // The selects are filled in order: orientation, then fitment, and for 整租
                        // data also 商品房 and 收后 in the third and fourth.
                        this.curPage.SetSelectByText(eles[0], CurrentHouseData.ShortHouseOri, 1);
                        this.curPage.SetSelectByText(eles[1], CurrentHouseData.ShortGanjiFitmentType, 1);
                        if (CurrentHouseData.DataType == HouseDataType.整租)
                        {
                            this.curPage.SetSelectByText(eles[2], "商品房", 1);
                            this.curPage.SetSelectByText(eles[3], "收后", 1);
                        }
                    }
                    //建筑年代
                    else if (text.Contains("建筑年代："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        // The building year may be an input or a select. The same value is also
                        // written under the fixed name ctl00$ContentPlaceHolder1$Ear.
                        if (eles.Count == 0)
                        {
                            eles = ele.GetElementsByTagName("select");
                        }
                        curPage.SetFieldValue(eles[0], CurrentHouseData.HouseAge.ToString());
                        curPage.SetValue("ctl00$ContentPlaceHolder1$Ear", CurrentHouseData.HouseAge.ToString());
                    }
                    //朝向
                    else if (text.Contains("朝向："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SelectRadioByNextText(eles[0], CurrentHouseData.ShortHouseOri, 0);
                    }
                    //出租方式
                    else if (text.Contains("出租方式："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        // 整租 data selects the radio 整租; every other type selects 合租.
                        curPage.SelectRadioByNextText(eles[0], CurrentHouseData.DataType == HouseDataType.整租 ? "整租" : "合租", 1);
                    }
                    //税费
                    else if (text.Contains("税费："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SelectRadioByNextText(eles[0], "税收后", 1);
                    }
                    //中介费
                    else if (text.Contains("中介费："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SelectRadioByNextText(eles[0], "有", 1);
                    }
                    //付款方式
                    else if (text.Contains("支付方式："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SelectRadioByNextText(eles[0], CurrentHouseData.RentData.Payment.ToGanjiVipString(), 0);
                    }
                    //押付方式
                    else if (text.Contains("付租方式："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SetFieldValue(eles[0], CurrentHouseData.Price.ToString());
                        curPage.SetFieldValue(eles[1], CurrentHouseData.RentData.Payment.PayNum.ToString());
                    }
                    //租赁方式
                    else if (text.Contains("租赁方式："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SelectRadioByNextText(eles[0], CurrentHouseData.RentData.RentTypeString, 0);
                    }
                    //装修程度
                    else if (text.Contains("装修程度："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SelectRadioByNextText(eles[0], CurrentHouseData.ShortGanjiFitmentType, 0);
                    }
                    //产权
                    else if (text.Contains("产权："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        curPage.SelectRadioByNextText(eles[0], CurrentHouseData.Privilege, 0);
                    }
                    //写字楼/商铺类型
                    else if (text.Contains("类型："))
                    {
                        // Reached only by labels that contain 类型： and none of the earlier labels.
                        // Only the office and shop subtypes are filled here.
                        eles = ele.GetElementsByTagName("input");
                        if (CurrentHouseData.SubType == HouseDataSubType.写字楼)
                        {
                            curPage.SelectRadioByNextText(eles[0], CurrentHouseData.OfficeData.Type, 0);
                        }
                        else if (CurrentHouseData.SubType == HouseDataSubType.商铺)
                        {
                            curPage.SelectRadioByNextText(eles[0], CurrentHouseData.ShopData.Type, 0);
                        }
                    }
                    //级别
                    else if (text.Contains("级别："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        if (CurrentHouseData.SubType == HouseDataSubType.写字楼)
                        {
                            curPage.SelectRadioByNextText(eles[0], CurrentHouseData.OfficeData.PropertyGrade, 0);
                        }
                        else if (CurrentHouseData.SubType == HouseDataSubType.商铺)
                        {
                            curPage.SelectRadioByNextText(eles[0], CurrentHouseData.ShopData.ShopType, 0);
                        }
                    }
                    //周边设施：暂时没有对应的数据
                    else if (text.Contains("周边设施："))
                    {
                        if (!string.IsNullOrEmpty(communityName))
                        {
                            eles = ele.GetElementsByTagName("textarea");
                            curPage.SetFieldValue(eles[0], communityName);
                        }
                    }
                    //房源标题
                    else if (text.Contains("房源标题："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        // The title is passed through CrawlHelper.SubString with a limit of 20.
                        curPage.SetFieldValue(eles[0], CrawlHelper.SubString(CurrentHouseData.Title, 20));
                    }
                    //房源描述
                    else if (text.Contains("房源描述："))
                    {
                        eles = ele.GetElementsByTagName("textarea");
                        curPage.SetFieldValue(eles[0], CurrentHouseData.Content);
                    }
                    //房屋配套
                    else if (text.Contains("房屋配套：") || text.Contains("配置："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        // Rental amenities from RentData are always passed, and the office, shop
                        // or villa list is added for those subtypes.
                        curPage.SelectedCheckboxByNextText(eles[0], CurrentHouseData.RentData.HouseHave, false);
                        if (CurrentHouseData.SubType == HouseDataSubType.写字楼)
                        {
                            curPage.SelectedCheckboxByNextText(eles[0], CurrentHouseData.OfficeData.BaseService, false);
                        }
                        else if (CurrentHouseData.SubType == HouseDataSubType.商铺)
                        {
                            curPage.SelectedCheckboxByNextText(eles[0], CurrentHouseData.ShopData.BaseService, false);
                        }
                        else if (CurrentHouseData.SubType == HouseDataSubType.别墅)
                        {
                            curPage.SelectedCheckboxByNextText(eles[0], CurrentHouseData.VillaData.HaveList, false);
                        }
                    }
                    //房源特色
                    else if (text.Contains("房源特色："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        // Uses the comma-separated Traffic list, or four default features when
                        // Traffic is empty, and ticks two picks from it.
                        HaveList = null;
                        if (string.IsNullOrEmpty(CurrentHouseData.Traffic))
                        {
                            HaveList = new List<string>(new string[] { "环境优雅", "交通便利", "价格低廉", "升值潜力" });
                        }
                        else
                        {
                            HaveList = new List<string>(CurrentHouseData.Traffic.Split(','));
                        }
                        //随机取两个
                        selList = new List<string>(2);
                        // Makes two random picks. A repeated pick moves to the next item, wrapping
                        // to 0 after the last. For example, with the four defaults, rolls of 2 and
                        // then 2 select 价格低廉 and then 升值潜力.
                        for (int i = 0; i < 2; i++)
                        {
                            roll = (this._ran.Next(0, HaveList.Count));
                            if (!selList.Contains(HaveList[roll]))
                            {
                                selList.Add(HaveList[roll]);
                            }
                            else
                            {
                                if (roll == (HaveList.Count - 1))
                                {
                                    roll = 0;
                                }
                                else
                                {
                                    roll++;
                                }
                                selList.Add(HaveList[roll]);
                            }
                        }
                        curPage.SelectedCheckboxByNextText(eles[0], selList, false);
                    }
                    //房源关键词
                    else if (text.Contains("房源关键词："))
                    {
                        eles = ele.GetElementsByTagName("input");
                        roomStr = string.Empty;
                        // Relies on the enum order of HouseDataSubType: subtypes up to 别墅 add room
                        // words, and subtypes up to 写字楼 add floor words. With RoomCount 3 and
                        // ProFloor 5, the parts are ,3居室,3居,3室 and ,5层,5楼.
                        if (CurrentHouseData.SubType <= HouseDataSubType.别墅)
                        {
                            roomStr = string.Format(",{0}居室,{0}居,{0}室", CurrentHouseData.HouseType.RoomCount.ToString());
                        }
                        floorStr = string.Empty;
                        if (CurrentHouseData.SubType <= HouseDataSubType.写字楼)
                        {
                            floorStr = string.Format(",{0}层,{0}楼", CurrentHouseData.HouseFloor.ProFloor.ToString());
                        }
                        // The int cast truncates BuildArea, so 89.6 becomes 89平米 in the keywords.
                        curPage.SetFieldValue(eles[0], CurrentHouseData.AreaName + roomStr + floorStr + "," + CurrentHouseData.HouseAge + "," + ((int)CurrentHouseData.BuildArea).ToString()
                            + "平米," + CurrentHouseData.SubTypeName + "," + CurrentHouseData.FitmentType + "," + CurrentHouseData.HouseOri + "," + HouseGlobal.CurrentUser.DisplayName);
                    }
                }
            }

            //售房：特有的价格信息（Retry20121113）
            if (isEsf && CurrentHouseData.DataType == HouseDataType.出租)
            {
                // For rental data on the isEsf variant, price and deposit are also set under fixed
                // field names, and Pay under a d_ prefix. PayNum 3, 6 and 12 map to 季付, 半年付 and
                // 年付; any other value stays 月付.
                curPage.SetValue("ctl00$ContentPlaceHolder1$Price", this.CurrentHouseData.Price.ToString());
                curPage.SetValue("ctl00$ContentPlaceHolder1$Foregift", (CurrentHouseData.RentData.Payment.DepositNum * this.CurrentHouseData.Price).ToString());
                string payment = "月付";
                switch (CurrentHouseData.RentData.Payment.PayNum)
                {
                    case 3: payment = "季付"; break;
                    case 6: payment = "半年付"; break;
                    case 12: payment = "年付"; break;
                }
                this.curPage.SetValue("d_ctl00$ContentPlaceHolder1$Pay", payment);
            }

            //2，图片上传
            //移除不需要的提交按钮field
            curPage.Remove(this.controlHeader + "bt_issue");
            // These submit buttons are removed, so the final post carries only the bt_issue image
            // coordinates set further down.
            curPage.Remove(this.controlHeader + "upImgSale");
            curPage.Remove("upsaleImgRoom");
            //房屋年限
            curPage.SetValue("ctl00$ContentPlaceHolder1$h_year", this.CurrentHouseData.HouseAge.ToString());
            // bt_StoreZP is another submit button removed before the post.
            curPage.Remove("bt_StoreZP");
            //保存
            TextField tField = curPage.GetFieldByName("protocol");
            // Ticks the protocol checkbox when the form has one; otherwise a protocol field with
            // the value protocol is added.
            if (tField != null)
            {
                tField.Checked = true;
            }
            else
            {
                curPage.SetValue("protocol", "protocol");
            }
            //描述
            curPage.SetValue("Description", CrawlHelper.SubString(CurrentHouseData.ContentText, 280));

            //室内图：都可以用这个上传
            string url = HousePostBase.GetContextUrl(this.CurUrl, curPage.Form.GetAttributeString("action", string.Empty));
            List<HouseImage> rfImgs;
            //租房：室内图暂时是多张的上传
            if (isEsf)
            {
                // On the isEsf variant, at most the first six interior images are sent, each on
                // its own through UploadImage(img).
                if (this.CurrentHouseData.Images != null && this.CurrentHouseData.Images.Count > 0)
                {
                    rfImgs = new List<HouseImage>(this.CurrentHouseData.Images);
                    //只取最多六张图片
                    if (rfImgs.Count > 6)
                    {
                        rfImgs = rfImgs.GetRange(0, 6);
                    }
                    foreach (HouseImage img in rfImgs)
                    {
                        this.UploadImage(img);
                    }
                }
            }
            //都有：户型图：售房和租房是一样的
            if (this.CurrentHouseData.HouseTypeImages != null && this.CurrentHouseData.HouseTypeImages.Count > 0)
            {
                //租房
                if (isEsf)
                {
                    // On the isEsf variant, only the first floor-plan image is sent, through
                    // UploadImage(img).
                    this.UploadImage(this.CurrentHouseData.HouseTypeImages[0]);
                }
                else
                {
                    // On the other variant, the whole form is posted as a multipart upload with
                    // upImgSale pressed. The stored file name read back from
                    // dl_saleImg$ctl00$Filename is copied into the form and into ImgUrl.
                    Dictionary<string, string> formValue = new Dictionary<string, string>(this.curPage.Fields.Count);
                    foreach (var item in this.curPage.Fields)
                    {
                        formValue[item.FieldName] = item.FieldValue;
                    }
                    formValue["upImgSale"] = "上传户型图";
                    string uploadBody = this.UploadImage(this.CurrentHouseData.HouseTypeImages[0], formValue, null, url, this.CurUrl,
                        "saleImg", "image/pjpeg");
                    if (!string.IsNullOrEmpty(uploadBody))
                    {
                        HousePostWebPage uploadPage = HousePostWebPage.Create(uploadBody);
                        field = uploadPage.GetFieldByName("dl_saleImg$ctl00$Filename");
                        if (field != null)
                        {
                            curPage.SetValue("dl_saleImg$ctl00$Filename", field.FieldValue);
                            //特殊处理：直接添加商铺或者写字楼数量将无法发布，必须拿图片的URL连接进行预览之后才行
                            curPage.SetValue("ImgUrl", field.FieldValue);
                        }
                    }
                }
            }

            //3，表单提交
            string body = null;
            // Image-button coordinates for bt_issue. When FindField finds a field whose name
            // contains bt_issue, they are also set under the name with controlHeader added.
            curPage.SetValue("bt_issue.x", "109");
            curPage.SetValue("bt_issue.y", "31");
            TextField submitField = this.FindField("bt_issue");
            if (submitField != null)
            {
                curPage.SetValue(this.controlHeader + "bt_issue.x", "109");
                curPage.SetValue(this.controlHeader + "bt_issue.y", "31");
            }

            //为了避免出现验证码，这里暂停10秒钟
            System.Threading.Thread.Sleep(10000);
            // Final multipart post of the whole form; url is both the target and the second
            // argument.
            PostHelper.UploadImages(url, url, this.curPage, null, ref body);

            //3，发布信息状态处理
            HtmlDocument doc;
            if (!string.IsNullOrEmpty(body))
            {
                // Either success phrase counts as a successful post.
                if (body.Contains("成功发布") || body.Contains("发布成功"))
                {
                    //成功发布
                    string nextUrl = null;
                    string houseId = string.Empty;
                    // The next page comes from a location='…' redirect script; otherwise it is the
                    // seller's list page for the data type.
                    if (!CrawlHelper.TrySubString(body, "location='", "'", ref nextUrl))
                    {
                        nextUrl = (this.CurrentHouseData.DataType == HouseDataType.整租 ? "myStoreHouse.aspx" : "myStoreHouseRent.aspx");
                        nextUrl = HousePostBase.GetContextUrl(this.CurUrl, nextUrl);
                    }
                    //获取详情链接
                    body = this.PostHelper.DownloadString(HousePostBase.GetContextUrl(this.CurUrl, nextUrl));
                    doc = HtmlDocument.Create(body);
                    // The first link whose href contains ID= gives the detail URL. houseId comes
                    // from saleid for 整租 data and from rentid otherwise, with id as the fallback.
                    foreach (HtmlElement ele in doc.GetElementsByTagName("a"))
                    {
                        if (CrawlHelper.ContainsString(ele.GetAttributeString("href", string.Empty), "ID="))
                        {
                            nextUrl = ele.GetAttributeString("href", string.Empty);
                            houseId = HouseHelper.Instance.GetUrlParamByName(nextUrl, this.CurrentHouseData.DataType == HouseDataType.整租 ? "saleid" : "rentid");
                            nextUrl = HousePostBase.GetContextUrl(this.CurUrl, nextUrl);
                            if (string.IsNullOrEmpty(houseId))
                            {
                                houseId = HouseHelper.Instance.GetUrlParamByName(nextUrl, "id");
                            }
                            break;
                        }
                    }
                    // When no such link exists, nextUrl stays the list page and houseId stays
                    // empty.
                    this.ItemPostStop(HousePostStatus.Create(true, nextUrl, houseId));
                }
                else
                {
                    //发布不成功
                    LogManager.Error(Tag + "FillForm:" + body);
                    string msg = string.Empty;
                    // A full listing quota is reported with a fixed message.
                    if (body.Contains("库存已满"))
                    {
                        msg = "库存已满，不能发布!";
                    }
                    else
                    {
                        doc = HtmlDocument.Create(body);
                        // Otherwise the message comes from the page's last script through
                        // SuperUploadImage.GetLastJs, or is the generic form error.
                        msg = SuperUploadImage.GetLastJs(doc);
                        if (string.IsNullOrEmpty(msg))
                        {
                            msg = StringResource.FormError;
                        }
                    }
                    this.PostNext(msg);
                }
            }
            else
            {
                this.PostNext("请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        /// <summary>
        /// 除了租房，其他的都是这个方式发布
        /// </summary>
        private void UploadImage(HouseImage img)
        {
            // Builds the uploader's form fields. Each is read from curBody by TryGetValue, with
            // the given default when it is not found.
            Dictionary<string, string> formValue = new Dictionary<string, string>();
            formValue["Upload"] = "Submit Query";
            formValue["WebsiteID"] = this.TryGetValue(this.curBody, "WebsiteID", "2");
            formValue["SaleID"] = this.TryGetValue(this.curBody, "SaleID", "-1");
            // Floor plans (Huxingtu) get type 1 and the hx folder; all other images get type 2 and
            // the ShiNeiTu folder.
            string imgType = img.ImageType == HouseImageEnum.Huxingtu ? "1" : "2";
            string dir = img.ImageType == HouseImageEnum.Huxingtu ? "sale/hx" : "sale/ShiNeiTu";
            formValue["updir"] = "/newesf/" + dir + "/";
            formValue["ImageTypeID"] = imgType;
            formValue["fileKey"] = this.TryGetValue(this.curBody, "fileKey", "Filedata");
            formValue["DataTable"] = this.TryGetValue(this.curBody, "DataTable", "1");
            formValue["UID"] = this.TryGetValue(this.curBody, "UID", string.Empty);
            formValue["Filename"] = System.IO.Path.GetFileName(img.LocalImage);
            if (CurrentHouseData.DataType == HouseDataType.整租)
            {
                // totable is sent only for 整租 data and defaults to 0.
                formValue["totable"] = this.TryGetValue(this.curBody, "ToTable", "0");
            }

            //图片上传
            string url = null;
            //这里使用正则表达式比较合适，暂时使用里面的字符串来判断，应该是正确的，正确的时候是这样的
            //uploader: 'servers/up_pic.ashx',
            if (CrawlHelper.TrySubString(this.curBody, "uploader: ", ",", ref url))
            {
                url = url.Replace("'", "").Replace("\"", "");
            }
            else
            {
                // Without an uploader setting in the page, the path is chosen by data type.
                url = CurrentHouseData.DataType == HouseDataType.整租 ? "servers/up_pic.ashx" : "servers/rentup_pic.ashx";
            }
            // Resolved relative to the current publish page.
            url = HousePostBase.GetContextUrl(this.CurUrl, url);
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // A fixed User-Agent header is sent with this upload only, and the file goes in the
            // Filedata field.
            headers["User-Agent"] = "Shockwave Flash";
            string body = this.UploadImage(img, formValue, headers, url, this.CurUrl, "Filedata", "application/octet-stream");
            if (!string.IsNullOrEmpty(body))
            {
                HtmlDocument doc = HtmlDocument.Create(body);
                string src;
                TextField hdnField;
                // Only the first img with a src is used. Hidden_ImgUrl is filled only while it is
                // empty, so later uploads leave the first URL in place.
                foreach (HtmlElement ele in doc.GetElementsByTagName("img"))
                {
                    src = ele.GetAttributeString("src", string.Empty);
                    if (!string.IsNullOrEmpty(src))
                    {
                        hdnField = this.FindField("Hidden_ImgUrl");
                        if (hdnField != null && string.IsNullOrEmpty(hdnField.FieldValue))
                        {
                            hdnField.FieldValue = src;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 查找指定名字的Field
        /// </summary>
        private TextField FindField(string fieldName)
        {
            // Returns the first field whose name contains fieldName, ignoring case, so a short
            // name also matches prefixed names such as ctl00$ContentPlaceHolder1$bt_issue. Returns
            // null when no name matches.
            foreach (var item in this.curPage.Fields)
            {
                if (item.FieldName.IndexOf(fieldName, StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// 尝试多种匹配方式获取值
        /// </summary>
        private string TryGetValue(string body, string start, string defValue)
        {
            // Tries eight patterns in order: a double- or single-quoted key, a colon followed by
            // one space or by none, and a single- or double-quoted value, for example "UID": 'abc'
            // or 'UID':"abc". The first match wins, and the default is used when nothing matches
            // or the match is empty.
            string value = null;
            if (!CrawlHelper.TrySubString(body, "\"" + start + "\": '", "'", ref value))
            {
                if (!CrawlHelper.TrySubString(body, "\"" + start + "\": \"", "\"", ref value))
                {
                    if (!CrawlHelper.TrySubString(body, "'" + start + "': '", "'", ref value))
                    {
                        CrawlHelper.TrySubString(body, "'" + start + "': \"", "\"", ref value);
                    }
                }
            }
            if (string.IsNullOrEmpty(value))
            {
                if (!CrawlHelper.TrySubString(body, "\"" + start + "\":'", "'", ref value))
                {
                    if (!CrawlHelper.TrySubString(body, "\"" + start + "\":\"", "\"", ref value))
                    {
                        if (!CrawlHelper.TrySubString(body, "'" + start + "':'", "'", ref value))
                        {
                            CrawlHelper.TrySubString(body, "'" + start + "':\"", "\"", ref value);
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(value))
            {
                value = defValue;
            }
            return value;
        }

        private string SelectListByDoc(string body, string text)
        {
            // Wraps a reply made of option tags in a form with a select named sel, so the page
            // parser can pick an option by its text. The chosen option's value is returned.
            body = "<form name=''><select name='sel'>" + body + "</select></form>";
            HousePostWebPage webPage = HousePostWebPage.Create(body);
            TextField field = webPage.GetFieldByName("sel");
            webPage.SetSelectByText(field.Ele, text, 1);
            return field.FieldValue;
        }

        private string SelectListByText(string body, string text)
        {
            // Parses replies shaped id|name@id|name. An exact name match wins, then the first name
            // that contains the text, else the first id; for example, 1|A@2|B with the text B
            // gives 2. Every item needs a |, or parts[1] throws IndexOutOfRangeException.
            List<string[]> ids = new List<string[]>(body.Split('@').Length);
            string[] parts;
            foreach (string item in body.Split('@'))
            {
                parts = item.Split('|');
                ids.Add(parts);
                if (parts[1] == text)
                {
                    return parts[0];
                }
            }
            // This loop runs only when no exact match was found, so ids then holds every item.
            foreach (string[] item in ids)
            {
                if (CrawlHelper.ContainsString(item[1], text))
                {
                    return item[0];
                }
            }
            return ids[0][0];
        }

        /// <summary>
        /// 获取地址信息
        /// </summary>
        private void GetAreaInfo()
        {
            // Clears the previous lookup, so values found for an earlier listing are not reused.
            this.address = null;
            this.communityName = null;
            this.xqId = null;
            bool isEsf = !this.sellUrl.Contains("myesf");
            System.Text.Encoding encode;
            string result;
            string[] items, valList;
            TextField field;
            if (isEsf)
            {
                encode = this.PostHelper.HtmEncoding;
                // The encoding is switched to gb2312 for this one request and restored right after
                // it.
                this.PostHelper.HtmEncoding = System.Text.Encoding.GetEncoding("gb2312");
                // A random number is sent as the timestamp parameter, and siteId selects the site.
                result = this.PostHelper.DownloadString("http://my.zp365.com/newesf/HouseList.ashx?q=" + CurrentHouseData.AreaName + "&limit=10&timestamp=" + this._ran.Next().ToString() + "&websiteId=" + this.siteId);
                this.PostHelper.HtmEncoding = encode;
                if (!string.IsNullOrEmpty(result))
                {
                    // Only the first line is read, as name,address,id. Fewer than three
                    // comma-separated parts leaves all three values null.
                    items = result.Split('\n');
                    if (items.Length > 0 && !string.IsNullOrEmpty(items[0]))
                    {
                        valList = items[0].Trim().Split(',');
                        if (valList.Length > 2)
                        {
                            this.communityName = valList[0];
                            this.address = valList[1];
                            this.xqId = valList[2];

                            // The community id is also written into the hfCommunityID field when
                            // the current form has one.
                            field = this.FindField("hfCommunityID");
                            if (field != null)
                            {
                                field.FieldValue = this.xqId;
                            }
                        }
                    }
                }
            }
            else
            {
                result = this.PostHelper.DownloadString("http://my.zp365.com/esf/GetCommunityaddress.aspx?webside=" + this.siteId + "&name=" + CurrentHouseData.AreaName);
                if (!string.IsNullOrEmpty(result))
                {
                    // The reply is split on |. A single part is the community name; otherwise the
                    // first part is the address and the second is the name.
                    items = result.Split('|');
                    if (items.Length == 1)
                    {
                        this.communityName = items[0];
                    }
                    else
                    {
                        this.address = items[0];
                        this.communityName = items[1];
                    }
                }
            }
        }
    }
}

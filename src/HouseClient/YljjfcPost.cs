/*
 * Site adapter that logs in with a single form post and posts sale or rent listings, using the
 * gb2312 encoding. PostHouseData downloads the add form and hands it to FillForm. FillForm first
 * finds or creates the estate through GetAreaInfo and AddAreaInfo, which leave its id in areaId.
 * It then fills rows by label, uploads the pictures one by one and adds the returned paths as form
 * fields. Finally it posts the form and reads the new listing's link from the management page.
 * curPage and areaId are shared by these steps and overwritten for each listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Openlab.Utils.Net;
using System.IO;
using Openlab.Utils.Html;
using Openlab.Utils;

namespace HouseClient
{
    public class YljjfcPost : HousePostBase
    {
        private HousePostWebPage curPage = null;

        private string Tag = "YljjfcPost.";



        private string loginUrl = "http://www.yljjfc.com/login/login.php";

        private string sellUrl = "http://www.yljjfc.com/member/houseSale.php";

        private string rentUrl = "http://www.yljjfc.com/member/houseRent.php";

        //位置小区Id
        private string areaId = null;

        public YljjfcPost()
            : base(Encoding.GetEncoding("gb2312"))
        {

        }

        #region HousePost 成员

        /// <summary>
        /// No captcha is needed here. The form is filled, posted to its action, and success is
        /// recognised by a JavaScript redirect in the reply.
        /// </summary>
        protected override void LoginProc()//登陆
        {
            var resp = PostHelper.DownloadString(loginUrl);
            if (!string.IsNullOrEmpty(resp))
            {
                curPage = HousePostWebPage.Create(resp);
                curPage.SetValue("username", CurrentSiteUser.UserName);
                curPage.SetValue("passwd", CurrentSiteUser.Password);
                curPage.SetValue("action", "login");
                curPage.SetValue("x", "20");
                curPage.SetValue("y", "20");
                var actionUrl = HousePostBase.GetContextUrl(this.loginUrl, curPage.Form.GetAttributeString("action", string.Empty));
                PostHelper.PostForm(actionUrl, curPage, ref resp);
                if (!string.IsNullOrEmpty(resp))
                {
                    string locationUrl = null;
                    // A location assignment in the reply marks success. Its address is resolved
                    // against the login page and downloaded before success is reported, and its
                    // content is not read.
                    if (CrawlHelper.TrySubString(resp, "location=\"", "\"", ref locationUrl))
                    {
                        locationUrl = HousePostBase.GetContextUrl(this.loginUrl, locationUrl);
                        PostHelper.DownloadString(locationUrl);
                        LoginCallback(true, string.Empty);
                    }
                    else
                    {
                        string msg = null;
                        Openlab.Utils.Html.HtmlDocument doc = Openlab.Utils.Html.HtmlDocument.Create(resp);
                        // The message comes from the last div with the reg_b123 class, because the
                        // loop does not stop at the first match. The reply is logged, and the
                        // generic form error is used when no such div is found.
                        foreach (Openlab.Utils.Html.HtmlElement ele in doc.GetElementsByTagName("div"))
                        {
                            if (ele.CssClass == "reg_b123")
                            {
                                msg = ele.Text.Trim();
                            }
                        }
                        LogManager.Error(Tag + "LoginProc:" + resp);
                        if (string.IsNullOrEmpty(msg))
                        {
                            msg = StringResource.FormError;
                        }
                        LoginCallback(false, msg);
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

        public override bool CheckLogin()
        {
            // Delegates to the base check with the sell form address and the title label that this
            // form shows.
            return base.CheckLogin(this.sellUrl, "房源标题：");
        }

        protected override void PostHouseData()
        {
            this.CurUrl = (CurrentHouseData.DataType == HouseDataType.ESF ? sellUrl : rentUrl);//设置CurUrl，用于发图片
            string body = PostHelper.DownloadString(this.CurUrl);
            if (!string.IsNullOrEmpty(body))
            {
                // The title label marks a real add form. Anything else is logged, and the text of
                // a JavaScript alert, or else the generic form error, is passed to PostNext.
                if (body.Contains("房源标题："))
                {
                    curPage = HousePostWebPage.Create(body);//构造一张网页
                    FillForm();
                }
                else
                {
                    LogManager.Error(Tag + "PostHouseData:" + body);
                    string errMsg = null;
                    CrawlHelper.TrySubString(body, "alert(\"", "\"", ref errMsg);
                    this.PostNext(
                        string.IsNullOrEmpty(errMsg) ?
                        StringResource.FormError : errMsg);
                }
            }
            else
            {
                PostNext("请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        //填表
        private void FillForm()
        {
            // The estate is resolved before the rows are filled, because the estate-name row sends
            // areaId when one was found or created.
            GetAreaInfo();
            var nods = curPage.Form.GetElementsByTagName("tr");
            foreach (var nod in nods)
            {
                // Normal and non-breaking spaces are removed, then labels are matched by their
                // ending and colon, and the first match wins. For example, a floor row ending in
                // the floor word and a colon hits the floor branch.
                string rowText = nod.Text.Replace(" ", "").Replace("\u00A0", "");
                if (rowText.Contains("标题："))
                {
                    var inputs = nod.GetElementsByTagName("input");
                    // The title is passed through CrawlHelper.SubString with a length of 20.
                    curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(this.CurrentHouseData.Title,20));
                }
                else if (rowText.Contains("类型："))
                {
                    var inputs = nod.GetElementsByTagName("input");
                    curPage.SelectRadioByNextText(inputs[0], this.CurrentHouseData.SubTypeName, 0);
                }
                else if (rowText.Contains("名称："))//小区名称
                {
                    // The id is sent only when it is known. The estate name is always sent, so the
                    // site gets it even without an id.
                    if (!string.IsNullOrEmpty(areaId))
                        curPage.SetValue("borough_id", areaId);
                    curPage.SetValue("borough_name", this.CurrentHouseData.AreaName);
                }
                else if (rowText.Contains("权："))
                {
                    var inputs = nod.GetElementsByTagName("select");
                    // A Privilege of 产权 is mapped to the commercial-housing option. Other values
                    // are chosen as they are.
                    curPage.SetSelectByText(inputs[0], this.CurrentHouseData.Privilege == "产权"?"商品房":
                        this.CurrentHouseData.Privilege, 3);
                }
                else if (rowText.Contains("层："))
                {
                    var inputs = nod.GetElementsByTagName("input");
                    // The first input gets the listing's floor and the second the building's total
                    // floors.
                    curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseFloor.ProFloor.ToString());
                    curPage.SetFieldValue(inputs[1], CurrentHouseData.HouseFloor.FloorNum.ToString());
                }
                else if (rowText.Contains("户型："))
                {
                    var inputs = nod.GetElementsByTagName("select");
                    var houseType = CurrentHouseData.HouseType;

                    // The selects are set by value in the page's order: rooms, halls, toilets,
                    // balconies.
                    curPage.SetSelectByValue(inputs[0], houseType.RoomCount.ToString(), -1);
                    curPage.SetSelectByValue(inputs[1], houseType.OfficeCount.ToString(), -1);
                    curPage.SetSelectByValue(inputs[2], houseType.ToiletCount.ToString(), -1);
                    curPage.SetSelectByValue(inputs[3], houseType.BalconyCount.ToString(), -1);
                }
                else if (rowText.Contains("价：") || rowText.Contains("金："))
                {
                    var inputs = nod.GetElementsByTagName("input");
                    curPage.SetFieldValue(inputs[0], this.CurrentHouseData.Price.ToString());
                }
                else if (rowText.Contains("付款方式："))
                {
                    var inputs = nod.GetElementsByTagName("select");
                    // The option text joins the pay and deposit counts. For example, PayNum 3 and
                    // DepositNum 1 give 付, the CovertIntToToUpper form of 3, 押 and that form of 1.
                    string payMethod = "付" + CrawlHelper.CovertIntToToUpper(CurrentHouseData.RentData.Payment.PayNum)
                       + "押" + CrawlHelper.CovertIntToToUpper(CurrentHouseData.RentData.Payment.DepositNum);
                    curPage.SetSelectByText(inputs[0], payMethod, -1);
                }
                else if (rowText.Contains("面积："))
                {
                    var inputs = nod.GetElementsByTagName("input");
                    curPage.SetFieldValue(inputs[0], this.CurrentHouseData.BuildArea.ToString());
                }
                else if (rowText.Contains("龄："))
                {
                    var inputs = nod.GetElementsByTagName("select");
                    curPage.SetSelectByValue(inputs[0], CurrentHouseData.HouseAge.ToString(), 1);
                }
                else if (rowText.Contains("情况："))
                {
                    var inputs = nod.GetElementsByTagName("input");
                    curPage.SelectRadioByNextText(inputs[0], CurrentHouseData.ShortGanjiFitmentType, 1);
                }
                else if (rowText.Contains("描述："))
                {
                    var inputs = nod.GetElementsByTagName("input");
                    curPage.SetFieldValue(inputs[0], this.CurrentHouseData.Content);
                }
                else if (rowText.Contains("向："))
                {
                    var inputs = nod.GetElementsByTagName("input");
                    curPage.SelectRadioByNextText(inputs[0], CurrentHouseData.ShortHouseOri, 1);
                }
                else if (rowText.Contains("特色："))
                {
                    var inputs = nod.GetElementsByTagName("input");
                    // The feature checkboxes are always ticked from this fixed list, whatever the
                    // listing holds.
                    var features = new List<string>(new string[] { "房东急售", "交通便利", "家电齐全" });
                    curPage.SelectedCheckboxByNextText(inputs[0], features, false);
                }
                else if (rowText.Contains("配套："))
                {
                    var inputs = nod.GetElementsByTagName("input");
                    curPage.SelectedCheckboxByNextText(inputs[0], CurrentHouseData.RentData.HouseHave, false);
                }
            }
            List<HouseImage> imgs = new List<HouseImage>();
            // At most the first three ordinary images are sent, plus the first floor-plan image if
            // there is one. The configured default image is used only when both are missing; for
            // example, five images and two floor plans give four uploads.
            if (this.CurrentHouseData.Images != null && this.CurrentHouseData.Images.Count > 0)
            {
                if (CurrentHouseData.Images.Count > 3)
                {
                    imgs = this.CurrentHouseData.Images.GetRange(0, 3);
                }
                else
                {
                    imgs = this.CurrentHouseData.Images.GetRange(0, this.CurrentHouseData.Images.Count);
                }
            }
            if (this.CurrentHouseData.HouseTypeImages != null && this.CurrentHouseData.HouseTypeImages.Count > 0)
            {
                imgs.Add(this.CurrentHouseData.HouseTypeImages[0]);
            }
            if (imgs.Count == 0 && HouseUserHelper.DefaultImage != null)
            {
                imgs.Add(HouseUserHelper.DefaultImage);
            }
            string uploadActionUrlPrefix = HousePostBase.GetContextUrl(this.CurUrl, "/upload.php?action=doupload&to=");
            foreach (var im in imgs)
            {
                // A picture whose ImageType is HouseFXT goes to the drawing target. Every other
                // picture goes to the sale or rent picture target, by listing type.
                string to = im.ImageType == HouseImageEnum.HouseFXT ? "uploadHouseDrawing|borough|drawing" :
                    (this.CurrentHouseData.DataType == HouseDataType.ESF ? "uploadHousePicture|house|sell" : "uploadHousePicture|house|rent");
                string uploadUrl = uploadActionUrlPrefix + to;
                Dictionary<string, string> submitfield = new Dictionary<string, string>();
                submitfield["submit"] = "上传";
                // Each picture is uploaded on its own under uploadfile, with a submit value. The
                // parentForm call in the reply is split into its quoted arguments, where the first
                // is the stored path and the third the thumbnail. A reply without that call, or
                // with fewer than three arguments, leaves the picture out of the form without
                // failing the post.
                var uploadResult = UploadImage(im, submitfield, null, uploadUrl, this.CurUrl, "uploadfile", "image/pjpeg");
                if (!string.IsNullOrEmpty(uploadResult))
                {
                    string js = null;
                    if (CrawlHelper.TrySubString(uploadResult, "parentForm.", ";", ref js))
                    {
                        string[] jsVals = HouseHelper.Instance.ParseJsParam(js, '\'');
                        if (jsVals != null && jsVals.Length > 2)
                        {
                            if (im.ImageType == HouseImageEnum.HouseFXT)
                            {
                                curPage.SetValue("house_drawing", jsVals[0]);
                            }
                            else
                            {

                                // The repeated [] fields keep each picture's description, url and
                                // thumbnail in the same order.
                                var imgDesc = new TextField("house_picture_desc[]", im.Title);
                                curPage.AddField(imgDesc);
                                var imgUrl = new TextField("house_picture_url[]", jsVals[0]);
                                curPage.AddField(imgUrl);
                                var imgThumb = new TextField("house_picture_thumb[]", jsVals[2]);
                                curPage.AddField(imgThumb);
                            }
                        }
                    }
                }
            }
            string actionUrl = curPage.Form.GetAttributeString("action", string.Empty);

            // The post address is CurUrl with the form action appended as text.
            string postUrl = CurUrl + actionUrl;
            string postResp = null;
            PostHelper.PostForm(postUrl, curPage, ref postResp);
            if (!string.IsNullOrEmpty(postResp))
            {
                // Any reply that contains the success word counts as posted.
                if (postResp.Contains("成功"))
                {
                    string infoActionUrl = null;
                    // The management page comes from a .location redirect in the reply, or else
                    // from the sale or rent management page by listing type. Its first link ending
                    // in .html gives the listing address, and HouseIdHelper.Substring cuts the id
                    // between a hyphen and a dot. If no link is found, the management address and
                    // an empty id are reported.
                    if (!CrawlHelper.TrySubString(postResp, ".location=\"", "\"", ref infoActionUrl))
                    {
                        infoActionUrl = CurrentHouseData.DataType == HouseDataType.ESF ?
                           "manageSale.php" : "manageRent.php";
                    }
                    string infoUrl = HousePostBase.GetContextUrl(this.CurUrl, infoActionUrl);
                    string infoResult = PostHelper.DownloadString(infoUrl);
                    string id = string.Empty;
                    if (!string.IsNullOrEmpty(infoResult))
                    {
                        string infoBody = HousePostWebPage.GetFormHtmlByIndex(infoResult, 2);
                        curPage = HousePostWebPage.Create(infoBody);
                        foreach (var a in curPage.Form.GetElementsByTagName("a"))
                        {
                            var href = a.GetAttributeString("href", string.Empty);
                            if (href.EndsWith(".html"))
                            {
                                infoUrl = HousePostBase.GetContextUrl(CurUrl, href);
                                id = HouseIdHelper.Substring(href, '-', '.');
                                break;
                            }
                        }
                    }
                    ItemPostStop(HousePostStatus.Create(true, infoUrl, id));
                }
                else
                {
                    string msg = null;
                    // The failure message is the text of a JavaScript alert, or else the generic
                    // form error. The reply is logged before posting moves on.
                    CrawlHelper.TrySubString(postResp, "alert(\"", "\"", ref msg);
                    if (string.IsNullOrEmpty(msg))
                    {
                        msg = StringResource.FormError;
                    }
                    LogManager.Error(Tag + "FillForm:" + postResp);
                    PostNext(msg);
                }
            }
            else
            {
                PostNext("请确认网络连接是否正确，并且检查服务是否打开");
            }

        }

        //位置小区
        private void GetAreaInfo()
        {
            // areaId is cleared first so that an estate found for an earlier listing is never
            // reused.
            areaId = null;
            string findAreaUrl = HousePostBase.GetContextUrl(this.CurUrl,
                "/member/ajax.php?action=getBoroughList&q=" + this.CurrentHouseData.AreaName + "&limit=150&timestamp=" + _ran.Next().ToString());
            string areaResult = PostHelper.DownloadString(findAreaUrl);
            if (!string.IsNullOrEmpty(areaResult))
            {
                var lines = areaResult.Split('\n');
                // The reply is split into lines and the last part is never examined; with a
                // trailing newline, that part is the empty remainder. A match needs exactly three
                // |-separated fields, with the first equal to the estate name by
                // CrawlHelper.EqualsString, and its second field becomes areaId.
                int len = lines.Length-1;

                for (int i = 0; i < len; i++)
                {
                    string line = lines[i];
                    var items = line.Split('|');
                    if (items.Length == 3 && CrawlHelper.EqualsString(items[0], CurrentHouseData.AreaName))
                    {
                        areaId = items[1];
                        break;
                    }
                }
            }
            // When no estate matched, AddAreaInfo creates one.
            if (string.IsNullOrEmpty(areaId))
            {
                AddAreaInfo();
            }
        }


        private void AddAreaInfo()
        {
            // Loads the add-estate form, fills its name, city area, address and property type, and
            // posts it to the save handler. A reply of exactly two |-separated parts gives the new
            // id in its first part. Any other reply leaves areaId null, so FillForm sends the name
            // without an id.
            string areaAddUrl = HousePostBase.GetContextUrl(CurUrl,"/member/addBorough.php?height=240&width=400&modal=true&rnd=" + _ran.Next().ToString());
            string result = PostHelper.DownloadString(areaAddUrl);
            if (!string.IsNullOrEmpty(result))
            {
                HousePostWebPage webPage = HousePostWebPage.Create(result);
                webPage.SetValue("borough_name", CurrentHouseData.AreaName);

                var tf = webPage.GetFieldByName("addBoroughCityarea");
                // The city area is picked by CommName text, and the chosen value is then copied
                // into the cityarea_id field. The property type below follows the same pattern.
                webPage.SetSelectByText(tf.Ele,CurrentHouseData.CommName,1);
                webPage.SetValue("cityarea_id", tf.FieldValue);

                webPage.SetValue("borough_address", CurrentHouseData.Address);//小区地址
                tf = webPage.GetFieldByName("addBoroughType");//物业类型
                webPage.SetSelectByText(tf.Ele, CurrentHouseData.SubTypeName, 0);
                webPage.SetValue("borough_type", tf.FieldValue);
                
              

                var url = HousePostBase.GetContextUrl(base.CurUrl, "ajax.php?action=saveBorough");
                PostHelper.PostForm(url, webPage, ref result);
                if (!string.IsNullOrEmpty(result))
                {
                    var items = result.Split('|');
                    if (items.Length == 2)
                    {
                        areaId = items[0];
                    }
                }
            }
        }

        #endregion
    }
}

/*
 * Runs a site's login, posting and deletion through overridable hooks and carries each item's
 * result back to the caller. The public Login, Post and Delete store their arguments in properties
 * and then call LoginProc, PostHouseData or DeleteHouseData, which the subclass implements by
 * reading those properties. A subclass ends each item by calling ItemPostStop or PostNext, and
 * these hand CurrentHouseData and the status to the callback that Post or Delete last stored. One
 * HttpHelper, created with the site's encoding, serves every request an instance makes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Openlab.Utils.Net;

namespace HouseClient
{
    /// <summary>
    /// The base of the site classes: it logs in, posts a list of listings one after another and
    /// takes a listing down, reporting each item's result.
    /// </summary>
    public abstract class HousePostBase
    {
        /// <summary>
        /// Created per instance and left for the subclasses to use.
        /// </summary>
        protected Random _ran = new Random();

        /// <summary>
        /// Replaced by every Post and Delete call, so a result always goes to the callback given
        /// most recently.
        /// </summary>
        private Action<HouseData, HousePostStatus> itemCallback;

        protected HousePostBase(Encoding encoding)
        {
            this.PostHelper = new HttpHelper();
            // The encoding is set once here, so every page this instance fetches is read with it.
            this.PostHelper.HtmEncoding = encoding;
        }

        /// <summary>
        /// Raised when the site asks for a captcha; the driver answers through InputImageCodeCallback.
        /// </summary>
        public event EventHandler<InputImageCodeArgs> InputImageCode;

        public HttpHelper PostHelper { get; private set; }

        public SiteUser CurrentSiteUser { get; set; }

        public HouseData CurrentHouseData { get; set; }

        public string CurUrl { get; set; }

        /// <summary>
        /// The site's id of the listing to take down.
        /// </summary>
        public string CurDataRefId { get; set; }

        public string DisplayName
        {
            get { return HouseGlobal.CurrentUser.DisplayName; }
        }

        public string MobileNo
        {
            get { return HouseGlobal.CurrentUser.MobileNo; }
        }

        public Action<bool, string> LoginCallback { get; set; }

        /// <summary>
        /// The captcha prompt's callback: true closes it, false with a message asks again.
        /// </summary>
        public Action<bool, string> InputImageCodeCallbackHandler { get; set; }

        public void Login(SiteUser user, Action<bool, string> callback)
        {
            // Both values are stored before LoginProc runs, so the subclass can read the user and
            // report through LoginCallback.
            this.CurrentSiteUser = user;
            this.LoginCallback = callback;
            LoginProc();
        }

        /// <summary>
        /// Posts each listing in turn; callback gets each item's result.
        /// </summary>
        public void Post(List<HouseData> list, Action<HouseData, HousePostStatus> callback)
        {
            this.itemCallback = callback;
            foreach (var item in list)
            {
                // CurrentHouseData is set before each PostHouseData call, so ItemPostStop reports
                // against the item being posted; an empty list gives no callback at all.
                this.CurrentHouseData = item;
                PostHouseData();
            }
        }

        public void Delete(HouseData data, string id, Action<HouseData, HousePostStatus> callback)
        {
            this.itemCallback = callback;
            this.CurrentHouseData = data;
            // Stored first because DeleteHouseData takes no arguments and the subclass reads the
            // listing and the site's id from these properties.
            this.CurDataRefId = id;
            DeleteHouseData();
        }

        public abstract bool CheckLogin();

        public virtual Image ReGetImageCode()
        {
            // With no override there is no captcha image, and the callback overload below passes
            // on this null.
            return null;
        }

        public virtual void ReGetImageCode(Action<Image> callback)
        {
            callback(ReGetImageCode());
        }

        public virtual void InputImageCodeCallback(string code, Action<bool, string> callback)
        {
            // With no override any code is accepted, and the prompt is told to close with an empty
            // message.
            callback(true, string.Empty);
        }

        public static string GetContextUrl(string baseUrl, string url)
        {
            // A relative url is resolved against baseUrl's folder, so a page name replaces the
            // last segment of baseUrl's path; a null url counts as empty, which gives baseUrl's
            // own address.
            return new Uri(new Uri(baseUrl), url ?? string.Empty).AbsoluteUri;
        }

        protected abstract void LoginProc();

        protected abstract void PostHouseData();

        protected bool CheckLogin(string url, string text)
        {
            var body = this.PostHelper.DownloadString(url);
            // True only when a page came back and contains text by case-sensitive ordinal
            // comparison.
            return body != null && body.Contains(text);
        }

        protected virtual bool RemoteDeleteHouseData()
        {
            // Returns false with no override, so DeleteHouseData reports FormError.
            return false;
        }

        protected virtual void DeleteHouseData()
        {
            if (RemoteDeleteHouseData())
            {
                // A successful deletion is reported with empty Url and Id, since there is no
                // listing left to point to.
                ItemPostStop(HousePostStatus.Create(true, string.Empty, string.Empty));
            }
            else
            {
                PostNext(StringResource.FormError);
            }
        }

        /// <summary>
        /// The current item failed with the site's message.
        /// </summary>
        protected void PostNext(string message)
        {
            // Message has an internal setter, so it is set after Create rather than passed to it.
            var status = HousePostStatus.Create(false, null, null);
            status.Message = message;
            ItemPostStop(status);
        }

        /// <summary>
        /// The current item is done.
        /// </summary>
        protected void ItemPostStop(HousePostStatus status)
        {
            // With no callback stored the status is dropped.
            if (this.itemCallback != null)
            {
                this.itemCallback(this.CurrentHouseData, status);
            }
        }

        protected void UserInputImageCode(InputImageCodeArgs args)
        {
            // Copying the event to a local first means a handler removed on another thread after
            // the null check is still called, without throwing. With no subscribers nothing
            // happens.
            var handler = this.InputImageCode;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        protected string UploadImage(HouseImage image, Dictionary<string, string> fields, Dictionary<string, string> headers,
            string url, string referer, string fileFieldName, string contentType)
        {
            // The page carries only the file field, and fields go into that FileTextField, not
            // into the page itself.
            var page = new HousePostWebPage();
            page.AddField(new FileTextField(fields, image, fileFieldName, contentType));
            string body = null;
            // body starts as null and is filled through ref by UploadImages; it is returned as it
            // is, so it can still be null.
            this.PostHelper.UploadImages(url, referer, page, headers, ref body);
            return body;
        }
    }

    public class InputImageCodeArgs : EventArgs
    {
        public InputImageCodeArgs(HousePostBase sender, Image image, string message)
        {
            this.Sender = sender;
            this.Image = image;
            this.Message = message;
        }

        public HousePostBase Sender { get; private set; }

        public Image Image { get; private set; }

        public string Message { get; private set; }
    }

    /// <summary>
    /// One item's result: the listing's address and id on the site, or the site's message.
    /// </summary>
    public class HousePostStatus
    {
        public bool Success { get; private set; }

        public string Url { get; private set; }

        public string Id { get; private set; }

        public string Message { get; internal set; }

        /// <summary>
        /// Message stays null here; only code in this assembly can set it.
        /// </summary>
        public static HousePostStatus Create(bool success, string url, string id)
        {
            return new HousePostStatus { Success = success, Url = url, Id = id };
        }
    }

    public class SiteUser
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}

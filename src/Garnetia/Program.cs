/*
 * Command-line entry that picks one listing site by name, loads the agent settings from the
 * application config, logs in, and then posts listing files or deletes one listing. The exit code
 * is 0 only when every reported item succeeded. Captcha requests raised by the site are answered
 * from the console through AskImageCode, which saves the picture to a file and asks again while
 * the site rejects the code. Listings are JSON files read by LoadListing, which resolves their
 * image paths against the file's own folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing.Imaging;
using System.IO;
using HouseClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Garnetia
{
    class Program
    {
        private const string Usage = "用法：Garnetia <site> <user> <password> [post <listing.json>...] [delete <listing.json> <id>]\n"
            + "site：beihai365, beihaidc, guilin, yljjfc, zupeng";

        /// <summary>
        /// Logs in to one site, then posts each listing file or takes one listing down. The exit
        /// code is 0 when all succeeded.
        /// </summary>
        static void Main(string[] args)
        {
            // Fewer than three arguments and an unknown site name both print the usage text and
            // exit with 2. A failed login or a failed item exits with 1 instead.
            var site = args.Length >= 3 ? CreateSite(args[0]) : null;
            if (site == null)
            {
                Console.WriteLine(Usage);
                Environment.ExitCode = 2;
                return;
            }
            LoadSettings();
            // The handler is attached before Login so that a captcha asked for during login
            // reaches the console.
            site.InputImageCode += (sender, e) => AskImageCode(site, e);

            // The flag and message are read right after Login returns, so they count only if the
            // callback ran during that call. If it did not, the defaults stand, login counts as
            // failed and the exit code is 1.
            bool loggedIn = false;
            string loginMessage = "登录未完成";
            site.Login(new SiteUser { UserName = args[1], Password = args[2] }, (ok, message) =>
            {
                loggedIn = ok;
                loginMessage = message;
            });
            Console.WriteLine(loggedIn ? "登录成功" : "登录失败：" + loginMessage);
            if (!loggedIn)
            {
                Environment.ExitCode = 1;
                return;
            }
            Console.WriteLine("检查登录：" + site.CheckLogin());

            bool allDone = true;
            // Post and Delete both report through this delegate. allDone is only ever and-ed, so a
            // single failed status makes the exit code 1.
            Action<HouseData, HousePostStatus> report = (data, status) =>
            {
                allDone &= status.Success;
                Console.WriteLine(status.Success
                    ? string.Format("成功：{0} {1} {2}", data.Title, status.Url, status.Id)
                    : string.Format("失败：{0} {1}", data.Title, status.Message));
            };
            // i walks the arguments after the password. For example, "site u p post a.json delete
            // b.json 7" stops the post loop at the word delete (i = 5), posts a.json, and then
            // deletes listing 7 using b.json, since 5 + 2 < 8.
            int i = 3;
            if (i < args.Length && args[i] == "post")
            {
                var list = new List<HouseData>();
                for (i++; i < args.Length && args[i] != "delete"; i++)
                {
                    list.Add(LoadListing(args[i]));
                }
                site.Post(list, report);
            }
            // Anything left over that is not a complete delete clause prints the usage and marks
            // the run failed, for example a delete with only one argument or an unknown word. A
            // plain post list ends with i equal to the argument count, so neither branch runs.
            if (i + 2 < args.Length && args[i] == "delete")
            {
                site.Delete(LoadListing(args[i + 1]), args[i + 2], report);
            }
            else if (i < args.Length)
            {
                Console.WriteLine(Usage);
                allDone = false;
            }
            Environment.ExitCode = allDone ? 0 : 1;
        }

        private static HousePostBase CreateSite(string name)
        {
            // Matching ignores case. An unknown name yields null, which Main treats as a usage
            // error.
            switch (name.ToLowerInvariant())
            {
                case "beihai365": return new Beihai365Post();
                case "beihaidc": return new BeihaiDcPost();
                case "guilin": return new GuiLinInfoPost();
                case "yljjfc": return new YljjfcPost();
                case "zupeng": return new ZupengPost();
                default: return null;
            }
        }

        /// <summary>
        /// The agent and the default picture from App.config.
        /// </summary>
        private static void LoadSettings()
        {
            // A missing key leaves the matching user field null. The default picture is set only
            // for a non-empty DefaultImage, and its path is resolved against the program folder
            // rather than the working directory.
            var settings = ConfigurationManager.AppSettings;
            HouseGlobal.CurrentUser = new HouseUser { City = settings["City"], DisplayName = settings["DisplayName"], MobileNo = settings["MobileNo"] };
            if (!string.IsNullOrEmpty(settings["DefaultImage"]))
            {
                HouseUserHelper.DefaultImage = new HouseImage
                {
                    LocalImage = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["DefaultImage"]),
                    Title = "默认图片"
                };
            }
        }

        /// <summary>
        /// A listing file: HouseData as JSON, enums by name, image paths relative to the file.
        /// </summary>
        private static HouseData LoadListing(string path)
        {
            var data = JsonConvert.DeserializeObject<HouseData>(File.ReadAllText(path), new StringEnumConverter());
            // Image paths become absolute against the listing's folder, so a listing can be run
            // from any working directory. An already rooted image path is kept as it is by
            // Path.Combine.
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (var image in data.AllImages)
            {
                image.LocalImage = Path.Combine(folder, image.LocalImage);
            }
            // Every floor-plan image is marked with this type after loading, whatever type the
            // file gave it.
            data.HouseTypeImages.ForEach(image => image.ImageType = HouseImageEnum.Huxingtu);
            return data;
        }

        /// <summary>
        /// Saves the captcha to a file, reads its code from standard input and asks again with a
        /// new picture while the site rejects the code.
        /// </summary>
        private static void AskImageCode(HousePostBase site, InputImageCodeArgs e)
        {
            // The picture always goes to captcha.png in the working directory and replaces the
            // previous one. The full path is printed so the user can open it.
            string file = Path.GetFullPath("captcha.png");
            if (e.Image != null)
            {
                e.Image.Save(file, ImageFormat.Png);
            }
            Console.WriteLine(e.Message + "（验证码图片：" + file + "）：");
            string code = Console.ReadLine();
            // At end of input the request is left unanswered and no callback is made.
            if (code == null)
            {
                return;
            }
            // The callback's first argument says whether the prompt is finished. False means the
            // code was rejected, so a new picture is fetched and the user is asked again,
            // recursing once per wrong code.
            site.InputImageCodeCallback(code.Trim(), (close, message) =>
            {
                if (!close)
                {
                    Console.WriteLine(message);
                    AskImageCode(site, new InputImageCodeArgs(site, site.ReGetImageCode(), message));
                }
            });
        }
    }
}

/*
 * Runs the built Garnetia.exe under mono for the beihai365 site with a proxy on a loopback port
 * that gives no site access. It expects the network-failure message on standard output and a
 * non-zero exit code.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace HouseClient.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void NoSiteReachableGivesTheNetworkMessage()
        {
            var info = new ProcessStartInfo("mono", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Garnetia.exe") + " beihai365 someone secret")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // The child process sends its requests to port 9 on loopback instead of any real site.
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:9";
            using (var process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains("请确认网络连接是否正确", output);
                Assert.NotEqual(0, process.ExitCode);
            }
        }
    }
}

// Stand-in for the five property sites (not the real sites): serves them all on one port for
// trying and testing the program here. Usage: SiteStub <port> <user> <password>
using System;
using System.Threading;

namespace SiteStub
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("用法：SiteStub <port> <user> <password>");
                Environment.ExitCode = 2;
                return;
            }
            var server = new StubServer("http://*:" + args[0] + "/", args[1], args[2]);
            server.Start();
            Console.WriteLine("五个网站的替身已在端口 " + args[0] + " 上运行；客户端请设 http_proxy=http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

// Stand-in for the real point bank: starts PointBankServer on the App.config prefix and keeps
// serving until the process is killed.
using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace PointBank
{
    public static class Program
    {
        public static void Main()
        {
            var settings = ConfigurationManager.AppSettings;
            var server = new PointBankServer(settings["Prefix"], Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json"),
                settings["UserName"], settings["Password"], settings["HeaderName"], settings["HeaderValue"]);
            server.Start();
            Console.WriteLine("Point bank stand-in listening on " + settings["Prefix"]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

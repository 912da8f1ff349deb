using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PointBank;

namespace DIYPointBankREST.Tests
{
    /// <summary>
    /// The stand-in point bank on a free loopback port, and a bank row whose attribute rows point
    /// the adapter at it.
    /// </summary>
    internal sealed class LocalBank : IDisposable
    {
        private readonly PointBankServer server;
        private readonly TestBank bank;

        public string Name { get { return bank.Name; } }

        public LocalBank(string userName = null, string password = null, string headerName = null, string headerValue = null,
            IEnumerable<KeyValuePair<string, string>> extraAttributes = null, bool certificateRequired = false)
        {
            string address = "http://127.0.0.1:" + FreePort() + "/";
            server = new PointBankServer(address, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json"), userName, password, headerName, headerValue);
            server.Start();
            bank = new TestBank(address, Attributes(extraAttributes ?? new Dictionary<string, string>()), certificateRequired);
        }

        /// <summary>
        /// The operations' URIs and service ids, then the extra rows, then a 5 s TimeOut; the
        /// adapter takes the first row of a name, so an extra TimeOut row wins.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> Attributes(IEnumerable<KeyValuePair<string, string>> extraAttributes)
        {
            var attributes = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("PointBalanceUri", "pointBalance"),
                new KeyValuePair<string, string>("PointBalanceServiceId", "101"),
                new KeyValuePair<string, string>("AccountInfoUri", "accountInfo"),
                new KeyValuePair<string, string>("AccountInfoServiceId", "102"),
                new KeyValuePair<string, string>("RedeemPointsUri", "redeemPoints"),
                new KeyValuePair<string, string>("RedeemPointsServiceId", "103"),
                new KeyValuePair<string, string>("ReturnPointsUri", "returnPoints"),
                new KeyValuePair<string, string>("ReturnPointsServiceId", "104"),
            };
            attributes.AddRange(extraAttributes);
            attributes.Add(new KeyValuePair<string, string>("TimeOut", "5000"));
            return attributes;
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            bank.Dispose();
            server.Dispose();
        }
    }
}

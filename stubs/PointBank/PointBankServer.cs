// Stand-in for the real point bank: the REST service the adapter posts to, on HttpListener, with
// accounts from a JSON file and balances and redemptions kept in memory for one run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using DIYPointBankREST.ProviderObjects;
using Newtonsoft.Json;

namespace PointBank
{
    /// <summary>One entry of the accounts file.</summary>
    public class StoredAccount
    {
        public string accountPassword { get; set; }
        public Account account { get; set; }
        public Participant participant { get; set; }
    }

    public class PointBankServer : IDisposable
    {
        private class Redemption
        {
            public string accountNumber;
            public long remaining;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, StoredAccount> accounts;
        private readonly Dictionary<string, Redemption> redemptions = new Dictionary<string, Redemption>();
        private readonly string userName, password, headerName, headerValue;
        private int lastTransactionNumber = 100000;

        /// <summary>
        /// A non-empty userName makes the body's authenticate part required; a non-empty
        /// headerName makes that request header required.
        /// </summary>
        public PointBankServer(string prefix, string accountsFile, string userName, string password, string headerName, string headerValue)
        {
            accounts = JsonConvert.DeserializeObject<List<StoredAccount>>(File.ReadAllText(accountsFile)).ToDictionary(stored => stored.account.accountNumber);
            this.userName = userName;
            this.password = password;
            this.headerName = headerName;
            this.headerValue = headerValue;
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        break;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Stop before Close: Mono's Close alone leaves IsListening true.</summary>
        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            int statusCode;
            Response answer;

            switch (context.Request.Url.Segments.Last().TrimEnd('/'))
            {
                case "pointBalance":
                    answer = Serve<PointBalanceRequest>(body, context.Request, PointBalance, out statusCode);
                    break;
                case "accountInfo":
                    answer = Serve<AccountInfoRequest>(body, context.Request, AccountInfo, out statusCode);
                    break;
                case "redeemPoints":
                    answer = Serve<RedeemPointsRequest>(body, context.Request, RedeemPoints, out statusCode);
                    break;
                case "returnPoints":
                    answer = Serve<ReturnPointsRequest>(body, context.Request, ReturnPoints, out statusCode);
                    break;
                default:
                    answer = null;
                    statusCode = 404;
                    break;
            }

            context.Response.StatusCode = statusCode;
            if (answer != null)
            {
                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(json, 0, json.Length);
            }
            context.Response.Close();
        }

        private Response Serve<TRequest>(string body, HttpListenerRequest httpRequest, Func<TRequest, Response> operation, out int statusCode) where TRequest : Request
        {
            TRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<TRequest>(body);
            }
            catch (JsonException)
            {
                request = null;
            }

            if (request == null)
            {
                statusCode = 400;
                return Error(99, "The request body is not a readable request.");
            }

            bool bodyCredentialsMatch = string.IsNullOrEmpty(userName)
                || (request.authenticate != null && request.authenticate.userName == userName && request.authenticate.password == password);
            bool headerMatches = string.IsNullOrEmpty(headerName) || httpRequest.Headers[headerName] == headerValue;
            if (!bodyCredentialsMatch || !headerMatches)
            {
                statusCode = 401;
                return Error(99, "The caller is not authorised.");
            }

            statusCode = 200;
            lock (accounts)
            {
                return operation(request);
            }
        }

        private Response PointBalance(PointBalanceRequest request)
        {
            StoredAccount stored = Find(request);
            if (stored == null)
            {
                return UnknownAccount();
            }
            return new PointBalanceResponse { accountNumber = stored.account.accountNumber, account = stored.account };
        }

        private Response AccountInfo(AccountInfoRequest request)
        {
            StoredAccount stored = Find(request);
            if (stored == null)
            {
                return UnknownAccount();
            }
            return new AccountInfoResponse { account = stored.account, participant = stored.participant };
        }

        private Response RedeemPoints(RedeemPointsRequest request)
        {
            StoredAccount stored = Find(request);
            if (stored == null)
            {
                return UnknownAccount();
            }
            if (request.orderNumber == null && string.IsNullOrEmpty(request.invoiceNumber))
            {
                return Error(4, "An order number or invoice number is required.");
            }
            if (request.pointRedemptionAmount == null || request.pointRedemptionAmount < 0)
            {
                return Error(3, "The point amount must be zero or more.");
            }
            if (stored.account.allowRedeem == false)
            {
                return Error(6, "This account may not redeem points.");
            }

            long balance = stored.account.pointBalance ?? 0;
            long amount = request.pointRedemptionAmount.Value;
            if (amount > balance)
            {
                return Error(7, "Not enough points: the balance is " + balance + ".");
            }

            stored.account.pointBalance = balance - amount;
            string transactionNumber = NextTransactionNumber();
            redemptions[transactionNumber] = new Redemption { accountNumber = stored.account.accountNumber, remaining = amount };
            return new RedeemPointsResponse { transactionNumber = transactionNumber };
        }

        private Response ReturnPoints(ReturnPointsRequest request)
        {
            StoredAccount stored = Find(request);
            if (stored == null)
            {
                return UnknownAccount();
            }

            Redemption redemption;
            if (request.originalTransactionNumber == null
                || !redemptions.TryGetValue(request.originalTransactionNumber, out redemption)
                || redemption.accountNumber != stored.account.accountNumber)
            {
                return Error(4, "originalTransactionNumber names no redemption of this account.");
            }
            if (request.pointReturnAmount == null || request.pointReturnAmount < 0 || request.pointReturnAmount > redemption.remaining)
            {
                return Error(3, "The point amount must be between zero and the " + redemption.remaining + " points left of that redemption.");
            }

            redemption.remaining -= request.pointReturnAmount.Value;
            stored.account.pointBalance = (stored.account.pointBalance ?? 0) + request.pointReturnAmount.Value;
            return new ReturnPointsResponse { transactionNumber = NextTransactionNumber() };
        }

        /// <summary>Null for a missing or unknown account, or a wrong password where the account has one.</summary>
        private StoredAccount Find(Request request)
        {
            StoredAccount stored;
            if (request.accountNumber == null || !accounts.TryGetValue(request.accountNumber, out stored))
            {
                return null;
            }
            return stored.accountPassword == null || stored.accountPassword == request.accountPassword ? stored : null;
        }

        private string NextTransactionNumber()
        {
            return "T" + (++lastTransactionNumber);
        }

        private static Response UnknownAccount()
        {
            return Error(1, "Unknown account or wrong account password.");
        }

        private static Response Error(int errorCode, string errorMessage)
        {
            return new Response { error = true, errorCode = errorCode, errorMessage = errorMessage };
        }
    }
}

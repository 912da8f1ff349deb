using System;
using System.Net;
using System.Text;
using System.Threading;

namespace DIYPointBankREST.Tests
{
    /// <summary>A bank that answers every request with one fixed HTTP status and body, after a delay.</summary>
    internal sealed class Responder : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ManualResetEvent closed = new ManualResetEvent(false);
        private readonly Thread thread;

        public string Address { get; } = "http://127.0.0.1:" + LocalBank.FreePort() + "/";

        public Responder(int statusCode, string json, int delayMilliseconds = 0)
        {
            listener.Prefixes.Add(Address);
            listener.Start();
            thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        closed.WaitOne(delayMilliseconds);
                        context.Response.StatusCode = statusCode;
                        if (json != null)
                        {
                            byte[] body = Encoding.UTF8.GetBytes(json);
                            context.Response.ContentType = "application/json";
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // The listener was closed, or the adapter gave up on the answer.
                    }
                }
            }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>Ends the delay too, so that no thread outlives the test.</summary>
        public void Dispose()
        {
            closed.Set();
            listener.Stop();
            listener.Close();
            thread.Join();
        }
    }
}

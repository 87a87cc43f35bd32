using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using evreto;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ZenvodorApi;

namespace ZenvodorFloating.Tests
{
    /// <summary>The widget's servers for the tests: the POS API stand-in, and one-off listeners.</summary>
    internal static class Servers
    {
        private static WebApplication _stub;
        private static string _stubUrl;

        public static StubState Stub => _stub.Services.GetRequiredService<StubState>();
        public static Seed Seed => Stub.Seed;

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Starts the stand-in once, points the widget at it and fetches a fresh token for the seed
        /// terminal (the client caches one token for the whole process).
        /// </summary>
        public static async Task UseStubAsync()
        {
            if (_stub == null)
            {
                _stubUrl = $"http://127.0.0.1:{FreePort()}";
                _stub = StubServer.Build(_stubUrl);
                await _stub.StartAsync();
            }
            AppEnvironment.Current.ApiBaseUrl = _stubUrl;
            await ZenvodorApiClient.GetAccessTokenAsync(Seed.Merchant.MerchantNo, Seed.Pos.TerminalId, forceRefresh: true);
        }

        /// <summary>
        /// Runs call against a listener that answers every request with body, and a token request
        /// with a token, for shapes the stand-in doesn't send.
        /// </summary>
        public static async Task<T> WithListenerAsync<T>(string body, Func<Task<T>> call)
        {
            string url = $"http://127.0.0.1:{FreePort()}";
            using var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    string reply = ctx.Request.Url.AbsolutePath.EndsWith("/auth/token") ? "{\"accessToken\":\"listener\",\"expiresIn\":3600}" : body;
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
            });
            string saved = AppEnvironment.Current.ApiBaseUrl;
            AppEnvironment.Current.ApiBaseUrl = url;
            try { return await call(); }
            finally { AppEnvironment.Current.ApiBaseUrl = saved; }
        }
    }
}

/*
 * Exercises the licence manager against a local HTTP service that refuses every key, and against a
 * closed port that stands for an unreachable server. Each test gets a fresh storage folder, a
 * controllable clock and a server object pointed at the local service, all set as static hooks on
 * LicenseManager before Reset. Dispose stops the service and restores the real clock. The refusing
 * service records every request, so tests can prove when no network call was made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Quasatro;
using Xunit;

namespace Quasatro.Tests
{
    /// <summary>A licence service on 127.0.0.1 that refuses every key, as the real one does for an unknown key.</summary>
    sealed class RefusingLicenseService : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Each entry is the request path, a question mark and the raw body, so the form fields can
        /// be matched like a query string.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Field initializers run before the constructor, so BaseUrl already holds a free port when
        /// the constructor registers it as a prefix.
        /// </summary>
        public readonly string BaseUrl = "http://127.0.0.1:" + FreePort();

        public RefusingLicenseService()
        {
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            // Serving runs in the background, so the constructor returns as soon as the listener
            // has started.
            Task.Run(Serve);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port, which is read back and released
        /// for the caller.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // Closing the listener makes GetContextAsync throw, which ends the loop.
                try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
                string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                // Locked because the serving task adds entries while a test may read the list from
                // its own thread.
                lock (Requests) Requests.Add(c.Request.Url.AbsolutePath + "?" + body);
                byte[] answer = Encoding.UTF8.GetBytes("{\"activated\":false,\"valid\":false,\"error\":\"license_key not found.\",\"instance\":null,\"meta\":null}");
                // Replies as for an unknown key: status 404 and a JSON body whose error text the
                // manager hands back to the caller.
                c.Response.StatusCode = 404;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(answer, 0, answer.Length);
                c.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from the constructor's fresh
    /// state.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// Tests change this field to move time forward; the clock lambda reads it on every call.
        /// </summary>
        DateTime now = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        readonly RefusingLicenseService service = new RefusingLicenseService();

        public LicenseTests()
        {
            LicenseManager.StorageFolder = TempDir.Make();
            LicenseManager.Now = () => now;
            LicenseManager.Server = new LemonSqueezyServer(service.BaseUrl);
            // Reset runs after the hooks are set, so the state starts from the new folder and the
            // fake clock.
            LicenseManager.Reset();
        }

        public void Dispose()
        {
            service.Dispose();
            LicenseManager.Now = () => DateTime.UtcNow;
            LicenseManager.Reset();
        }

        [Fact]
        public void TrialCountsDownThenBlocksExport()
        {
            Assert.Equal(LicenseStatus.Trial, LicenseManager.Status);
            Assert.Equal(14, LicenseManager.TrialDaysLeft);
            Assert.True(LicenseManager.Watermark);
            Assert.False(LicenseManager.ExportBlocked);

            DateTime start = now;
            // 13.2 days in, 0.8 days remain, which counts as 1.
            now = start.AddDays(13.2);
            Assert.Equal(1, LicenseManager.TrialDaysLeft);
            Assert.False(LicenseManager.ExportBlocked);

            // At exactly 14 days the trial expires: export is blocked but the watermark stays.
            now = start.AddDays(14);
            Assert.Equal(LicenseStatus.TrialExpired, LicenseManager.Status);
            Assert.Equal(0, LicenseManager.TrialDaysLeft);
            Assert.True(LicenseManager.ExportBlocked);
            Assert.True(LicenseManager.Watermark);
            Assert.False(LicenseManager.NeedsCheck);
        }

        [Fact]
        public void ShortKeyIsRefusedBeforeAnyRequest()
        {
            // Seven characters once trimmed is too short, so the error comes back without
            // contacting the service.
            Assert.Equal("Inserisci la chiave di licenza ricevuta per email.", LicenseManager.Activate("  1234567 "));
            Assert.Empty(service.Requests);
        }

        [Fact]
        public void RefusedKeyGivesTheServiceErrorAndKeepsTheTrial()
        {
            Assert.Equal("license_key not found.", LicenseManager.Activate("ABCD-EFGH-1234"));
            string request = Assert.Single(service.Requests);
            // Activation posts the key and an instance name beginning with PC- to
            // /v1/licenses/activate.
            Assert.StartsWith("/v1/licenses/activate?license_key=ABCD-EFGH-1234&instance_name=PC-", request);
            // A refused key changes nothing: no key is stored, and the trial and watermark are
            // kept.
            Assert.Equal(LicenseStatus.Trial, LicenseManager.Status);
            Assert.Null(LicenseManager.MaskedKey);
            Assert.Null(LicenseManager.LicensedTo);
            Assert.True(LicenseManager.Watermark);
            // Nothing to deactivate or check without a key.
            Assert.Null(LicenseManager.Deactivate());
            LicenseManager.CheckNow();
            // Still a single request, so CheckNow sent nothing.
            Assert.Single(service.Requests);
        }

        [Fact]
        public void UnreachableServiceGivesTheNetworkMessage()
        {
            // A freshly probed port with nothing listening makes the connection fail.
            LicenseManager.Server = new LemonSqueezyServer("http://127.0.0.1:" + RefusingLicenseService.FreePort());
            string message = LicenseManager.Activate("ABCD-EFGH-1234");
            Assert.StartsWith("Impossibile contattare il server delle licenze", message);
            Assert.Equal(LicenseStatus.Trial, LicenseManager.Status);

            // Validate reports the failure as NetworkError rather than as a refusal, with Ok
            // false.
            LicenseReply r = new LemonSqueezyServer("http://127.0.0.1:" + RefusingLicenseService.FreePort()).Validate("ABCD-EFGH-1234", "i1");
            Assert.True(r.NetworkError);
            Assert.False(r.Ok);
        }
    }
}

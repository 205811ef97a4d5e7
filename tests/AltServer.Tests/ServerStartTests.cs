/*
 * Tests the server's start, stop and license gates. Start logs the license and the app endpoint.
 * Stop closes a connected app with 1001 and releases the port. A NONE license keeps the server
 * from starting. Secure mode without the SECURE_SERVER capability tag falls back to plain WS. With
 * the tag and a self-signed PFX certificate, the server serves wss.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Nornenor.AltTester.Server;
using Xunit;

namespace AltServerTests
{
    public class ServerStartTests : ServerTest
    {
        [Fact]
        public async Task StartRegistersAnAppAndStopClosesItAndFreesThePort()
        {
            Start();
            Assert.True(Logged("License type: Community"));
            Assert.True(Logged($"Waiting for instrumented app on ws://127.0.0.1:{Port}/altws/app"));

            var (app, _) = await ConnectApp("appName=Game&platform=Android");
            Assert.Equal(1, Server.AppHandlersCount);

            Server.Stop();
            Assert.Equal(1001, await app.ExpectClose());
            Assert.Equal(0, Server.AppHandlersCount);
            // Binding the same port succeeds only if Stop released it; otherwise listener.Start
            // throws and the test fails.
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void LicenceNoneCannotStart()
        {
            // Only the constructor runs and Server stays null, so the harness's Dispose has
            // nothing to stop.
            new AltServer("127.0.0.1", Port, Log.Enqueue, LicenseType.NONE);
            Assert.True(Logged("License type is NONE. Cannot start server."));
        }

        [Fact]
        public async Task SecureServerNeedsTheCapabilityTagAndServesWssWithACertificate()
        {
            new AltServer("127.0.0.1", Port, Log.Enqueue, isSecure: true);
            Assert.True(Logged("License does not support secure connections. Falling back to non-secure (WS) connection."));

            string certificatePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                File.WriteAllBytes(certificatePath, certificate.Export(X509ContentType.Pfx, "secret"));
            }
            try
            {
                Server = new AltServer("127.0.0.1", Port, Log.Enqueue, capabilitiesTags: new[] { "SECURE_SERVER" },
                    isSecure: true, certificatePath: certificatePath, certificatePassword: "secret");
                Server.Start();
                Assert.True(Server.IsSecure);

                // secure: true makes the client accept any certificate, which lets the self-signed
                // one pass.
                TestClient app = await Connect("/altws/app?appName=Game", secure: true);
                await app.Expect("appId");
                Assert.Equal(1, Server.AppHandlersCount);
            }
            finally
            {
                // Removes the temporary PFX whether or not the assertions passed.
                File.Delete(certificatePath);
            }
        }
    }
}

/*
 * Integration tests for Client against the in-process download service. The static constructor
 * starts that service's entry point on a free loopback port with a fixed token, makes a
 * self-signed certificate and a password-encrypted PKCS#8 key in memory, and blocks until the port
 * accepts connections. Each test builds a Client aimed at that one service for both URLs. The
 * tests check request ids, statuses, the order of package URLs, the messages that failures surface
 * as, and what reaches the dated log file.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IxreNex.SATWS.CfdiDownload.Utilities;
using Xunit;

namespace IxreNex.SATWS.CfdiDownload.Tests
{
    public class ClientTests
    {
        private const string Token = "token-de-prueba";
        private const string Password = "12345678a";
        /// <summary>
        /// These are set once by the static constructor and shared by every test, so all requests
        /// land in the same service instance and its in-memory store.
        /// </summary>
        private static readonly string Url, Cer, Key;

        static ClientTests()
        {
            var port = FreePort();
            var url = "http://127.0.0.1:" + port;
            var service = Assembly.Load("CfdiDownloadService").EntryPoint;
            // The entry point blocks in app.Run, so it runs on a pool thread. The --urls and
            // --Token arguments become configuration, which is where the service reads the token
            // it compares with the Bearer header.
            Task.Run(() => service.Invoke(null, new object[] { new[] { "--urls", url, "--Token", Token } }));
            Url = url;
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Contribuyente de prueba", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                Cer = Convert.ToBase64String(request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1)).Export(X509ContentType.Cert));
                // The key is encrypted with Password, so the service can open it only when the
                // client sends that same password; the wrong-password test relies on this.
                Key = Convert.ToBase64String(rsa.ExportEncryptedPkcs8PrivateKey(Password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));
            }
            // This polls every 100 ms. Tries 0 to 299 swallow the refusal, so after about 30
            // seconds the next failure escapes the filter and the type initializer fails, which
            // fails every test.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    return;
                }
                catch (SocketException) when (tries < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port. The listener is stopped right away so that
            // the service can bind it, or, in the not-running test, nothing listens there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A null url means the shared service, used for both the download service and the crypto
        /// gateway, since one app serves /masterkeys as well as /requests.
        /// </summary>
        private static Client NewClient(string url = null, string token = Token, string password = Password)
        {
            return new Client(new CfdiDownloadParameter { Url = url ?? Url, UrlCriptoGateway = url ?? Url, Token = token, PathCert = Cer, PathKey = Key, Password = password, Rfc = "AAA010101AAA" });
        }

        private static Guid Send(Client client, int type = 0)
        {
            // The range runs from 15 Jan to 3 Mar 2026. The service walks months from 1 Jan while
            // the month start is not after 3 Mar, which gives 2026-01, 2026-02 and 2026-03, the
            // three months the info test expects.
            return client.SendRequest(new CfdiRequestConfig { StartDate = new DateTimeOffset(2026, 1, 15, 0, 0, 0, TimeSpan.Zero), EndDate = new DateTimeOffset(2026, 3, 3, 0, 0, 0, TimeSpan.Zero), TypeRequest = type });
        }

        [Fact]
        public void SendRequest_ThenGetStatus_IsFinished()
        {
            var client = NewClient();
            var id = Send(client);
            var status = Assert.Single(client.GetStatus(id));
            // The values 3 and Terminada come from the service, which reports any stored request
            // as finished.
            Assert.Equal((id, 3, "Terminada"), (status.RequestID, status.StatusID, status.Status));
        }

        [Fact]
        public void GetStatusOfCollection_RejectsTheUnknownId()
        {
            var client = NewClient();
            var ids = new List<Guid> { Send(client), Send(client), Guid.NewGuid() };
            var statuses = client.GetStatusOfCollection(ids);
            // The statuses come back in the order the ids were sent, with the random third id
            // rejected.
            Assert.Equal(ids, statuses.Select(s => s.RequestID));
            Assert.Equal(new[] { "Terminada", "Terminada", "Rechazada" }, statuses.Select(s => s.Status));
            Assert.Equal(5, statuses[2].StatusID);
            Assert.Contains("No se encontró", statuses[2].Errormessage);
        }

        [Fact]
        public void GetInfoRequest_ListsCfdiThenMetadataPackages_OfEachMonth()
        {
            var client = NewClient();
            var id = Send(client, 1);
            // Type 1 is expected to reach the service as Received, the second value of its
            // RequestType, so the URLs carry that name. Every cfdi URL comes before every metadata
            // URL.
            var months = new[] { "2026-01", "2026-02", "2026-03" }.Select(month => $"{Url}/packages/{id}/Received/{month}");
            Assert.Equal(months.Select(m => m + "/cfdi").Concat(months.Select(m => m + "/metadata")), client.GetInfoRequest(id));
        }

        // Fallas: cada una llega como Exception con el mensaje de ExceptionManager

        [Fact]
        public void WrongToken_IsRefused()
        {
            // A wrong token makes the service answer 401 before it decrypts anything.
            var ex = Assert.Throws<Exception>(() => NewClient(token: "otro").GetStatus(Guid.NewGuid()));
            Assert.Equal("401 - El Token ha caducado o no es válido. Intente de nuevo.", ex.Message);
        }

        [Fact]
        public void WrongPassword_GivesTheServiceDetail_AndIsLogged()
        {
            var ex = Assert.Throws<Exception>(() => Send(NewClient(password: "otra")));
            Assert.Equal("La contraseña de la llave privada no es correcta", ex.Message);
            // The service writes its refusal JSON with UnsafeRelaxedJsonEscaping, which keeps the
            // ñ unescaped; that is why this literal text can be found in the log.
            var log = @"C:\DescargasCfdi\Bitacoras servicios" + "\\service_log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            Assert.Contains("\"Detail\":\"La contraseña de la llave privada no es correcta\"", File.ReadAllText(log));
        }

        [Fact]
        public void ServiceNotRunning_IsNoCommunication()
        {
            // The freshly freed port has no listener, so the connection itself fails and no HTTP
            // status exists. The client still reports the 404 communication message.
            var ex = Assert.Throws<Exception>(() => NewClient(url: "http://127.0.0.1:" + FreePort()).GetInfoRequest(Guid.NewGuid()));
            Assert.Equal("404 - No se pudo establecer la comunicación, verifique que tenga conexión con Internet.", ex.Message);
        }

        /// <summary>
        /// Only two statuses are checked: an unknown error maps to the 404 communication message,
        /// and a connection failure maps to the 600 unavailable message.
        /// </summary>
        [Theory]
        [InlineData(WebExceptionStatus.UnknownError, "404 - No se pudo establecer la comunicación, verifique que tenga conexión con Internet.")]
        [InlineData(WebExceptionStatus.ConnectFailure, "600 - El servicio no esta disponible inténtelo mas tarde.")]
        public void WebException_GivesItsMessage(WebExceptionStatus status, string message)
        {
            Assert.Equal(message, ExceptionManager.ManageException(new WebException("falla", status)));
        }
    }
}

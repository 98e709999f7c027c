/*
 * Plays recorders from other loopback addresses, by a UDP beacon to port 2190 and by raw HTTP
 * requests with a tsn header, and checks what the service's clients list then holds. Beacon and
 * RequestFrom are also used by ConsoleTests to put recorders into the list before a console opens.
 * Each test uses addresses of its own, so clients added by other tests in the shared service do
 * not meet its queries.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// Hearing recorders, and the clients list with its per-recorder settings.
    /// </summary>
    [Collection("service")]
    public class ClientsTests
    {
        /// <summary>
        /// Keeps nothing from the fixture; these tests reach the service through ServiceFixture's
        /// static helpers.
        /// </summary>
        public ClientsTests(ServiceFixture fixture)
        {
        }

        /// <summary>
        /// A plain HTTP request from another loopback address, so the service does not take it
        /// for itself.
        /// </summary>
        public static string RequestFrom(string address, string pathAndQuery, string tsn)
        {
            using (TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(address), 0)))
            {
                client.Connect(IPAddress.Loopback, ServiceFixture.Port);
                NetworkStream stream = client.GetStream();
                // HTTP/1.0 without keep-alive has the server close the connection after its
                // answer, which is what lets ReadToEnd return; the tsn header is left out when tsn
                // is null.
                byte[] request = Encoding.ASCII.GetBytes("GET " + pathAndQuery + " HTTP/1.0\r\nHost: 127.0.0.1\r\n" + (tsn != null ? "tsn: " + tsn + "\r\n" : "") + "\r\n");
                stream.Write(request, 0, request.Length);
                // The whole answer comes back, status line and headers included.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// A recorder's beacon, as a Series3 sends it, from another loopback address.
        /// </summary>
        internal static void Beacon(string address, string machine)
        {
            // Lines of key=value, each ended by a newline; the machine name also serves as the
            // tsn.
            byte[] beacon = Encoding.ASCII.GetBytes("TiVoConnect=1\nMachine=" + machine + "\nIdentity=tsn:" + machine + "\nMethod=broadcast\nPlatform=tcd/Series3\nServices=TiVoMediaServer:80/http\nswVersion=9.4\n");
            using (UdpClient recorder = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 0)))
            {
                recorder.Send(beacon, beacon.Length, new IPEndPoint(IPAddress.Loopback, 2190));
            }
            // A fixed half-second pause gives the service time to take in the beacon; it does not
            // prove that it has.
            System.Threading.Thread.Sleep(500);
        }

        private static XmlNode Client(string address)
        {
            // Null when no client has that address.
            return ServiceFixture.GetXml("/TiVoConnect?Command=whsGetClients").SelectSingleNode("/Log/Clients/Client[address='" + address + "']");
        }

        [Fact]
        public void ABeaconFromARecorderListsItAsAClient()
        {
            Beacon("127.0.0.2", "Den");
            XmlNode client = null;
            // Polls up to 20 times 250 ms, on top of Beacon's own pause.
            for (int i = 0; i < 20 && client == null; i++)
            {
                Thread.Sleep(250);
                client = Client("127.0.0.2");
            }
            Assert.NotNull(client);
            Assert.Equal("Den", client.SelectSingleNode("machine").InnerText);
            Assert.Equal("tcd/Series3", client.SelectSingleNode("platform").InnerText);
            Assert.Equal("9.4", client.SelectSingleNode("version").InnerText);
            // Neither type nor highDef is in the beacon; both must come from the service's reading
            // of it.
            Assert.Equal("tivo", client.SelectSingleNode("type").InnerText);
            Assert.Equal("True", client.SelectSingleNode("highDef").InnerText);
        }

        [Fact]
        public void ARequestRecordsTheRecordersTsnWhoseSettingsTheRefreshReads()
        {
            Assert.Contains("<TiVoServer>", RequestFrom("127.0.0.3", "/TiVoConnect?Command=QueryServer", "TSN-0003"));
            RequestFrom("127.0.0.4", "/TiVoConnect?Command=QueryServer", null);
            XmlNodeList clients = ServiceFixture.GetXml("/TiVoConnect?Command=whsGetClients&Client=127.0.0.3").SelectNodes("/Log/Clients/Client");
            Assert.Equal(1, clients.Count);
            Assert.Equal("TSN-0003", clients[0].SelectSingleNode("tsn").InnerText);
            // Before any setting is saved, widescreen reads False.
            Assert.Equal("False", clients[0].SelectSingleNode("widescreen").InnerText);

            // Registry here is a class that can be created, not the static
            // Microsoft.Win32.Registry; it saves the settings under the recorder's tsn.
            new Registry().SaveRegistryValue("TSN-0003", "Widescreen", "true");
            new Registry().SaveRegistryValue("TSN-0003", "AudioCodec", "ac3");
            // The saved settings show in the clients list only after the refresh command has
            // reread them.
            Assert.Equal("OK", ServiceFixture.Get("/TiVoConnect?Command=whsRefreshSettings"));
            XmlNode client = Client("127.0.0.3");
            Assert.Equal("True", client.SelectSingleNode("widescreen").InnerText);
            Assert.Equal("ac3", client.SelectSingleNode("audioCodec").InnerText);
        }
    }
}

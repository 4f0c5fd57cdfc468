/*
 * Integration tests that drive HandlingWrapper in console mode, or through the service's OnStart
 * and OnStop by reflection, and read what it prints from a captured Console.Out. A TcpListener on
 * the loopback plays the proxy. The wrapper's gate client connects to it and sends its MASTER
 * line; the tests then write PKG lines and blank batch ends to it and read ACTION lines back. All
 * tests share the HDMComDll singleton, ports 25649 to 25651 and the console, so the assembly
 * attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HDMService;
using HDMShare;
using RdtGateLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HDMService.Tests
{
    // The service's work, through HandlingWrapper as Program and the service join it.
    // The proxy is a TcpListener at Options.ini's Proxy setting, 127.0.0.1:25650.
    public class HandlingWrapperTests : IDisposable
    {
        #region Helpers
        /// <summary>
        /// Console output goes through a synchronized wrapper so that lines written by the
        /// wrapper's threads do not mix. Text takes the lock on that same wrapper, which is the
        /// lock its writes use.
        /// </summary>
        private StringWriter ConsoleText = new StringWriter();
        private TextWriter SyncedConsoleText;
        private TextWriter PreviousConsoleOut = Console.Out;
        /// <summary>
        /// Each test binds its own listener but starts it only when that test needs a proxy; until
        /// then, connection attempts to 25650 fail.
        /// </summary>
        private TcpListener Proxy = new TcpListener(IPAddress.Loopback, 25650);
        private TcpClient Master;

        public HandlingWrapperTests()
        {
            SyncedConsoleText = TextWriter.Synchronized(ConsoleText);
            Console.SetOut(SyncedConsoleText);
            // ReuseAddress lets each test bind 25650 again soon after the previous test's listener
            // has closed.
            Proxy.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        public void Dispose()
        {
            Proxy.Stop();
            Console.SetOut(PreviousConsoleOut);
        }

        private String Text
        {
            get
            {
                lock (SyncedConsoleText)
                {
                    return ConsoleText.ToString();
                }
            }
        }

        private void WaitForText(String inString, Int32 inCount = 1)
        {
            // Waits up to ten seconds. Splitting on the string gives one more piece than it has
            // occurrences, so with inCount 2 the loop runs until there are three pieces. The final
            // Contains only proves one occurrence.
            DateTime until = DateTime.Now.AddSeconds(10);
            while (Text.Split(new String[] { inString }, StringSplitOptions.None).Length <= inCount && DateTime.Now < until)
            {
                Thread.Sleep(50);
            }
            Assert.Contains(inString, Text);
        }

        private HandlingWrapper StartConsole(Double inPowerSaverWaitSeconds = 240)
        {
            HandlingWrapper handling = new HandlingWrapper();
            handling.ConsoleMode = true;
            // The wrapper's private PowerSaverWaitTime is set by reflection before StartWrapper.
            // The power-saver test passes 1 second; the other tests keep 240.
            typeof(HandlingWrapper).GetField("PowerSaverWaitTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(handling, TimeSpan.FromSeconds(inPowerSaverWaitSeconds));
            handling.StartWrapper();
            return handling;
        }

        private StreamReader AcceptMaster(out StreamWriter outWriter)
        {
            Task<TcpClient> accepting = Proxy.AcceptTcpClientAsync();
            // Waits up to 10 s for the gate client to connect, then expects its first line to be
            // MASTER with an empty signature.
            Assert.True(accepting.Wait(10000), "the master did not connect");
            // The last accepted connection is kept in Master so a test can cut it off later.
            Master = accepting.Result;
            outWriter = new StreamWriter(Master.GetStream());
            outWriter.AutoFlush = true;
            StreamReader master = new StreamReader(Master.GetStream());
            Assert.Equal("MASTER ", master.ReadLine());
            return master;
        }

        private static Byte[] ClientData(String inName, Byte inOnline)
        {
            tClientDataDefault strk = new tClientDataDefault();
            strk.Version = 9001000;
            strk.Online = inOnline;
            strk.NameLen = inName.Length;
            strk.Name = new Byte[64];
            strk.PWD = new Byte[32];
            Encoding.Default.GetBytes(inName).CopyTo(strk.Name, 0);
            return HDMComDll.StructureToByteArray(strk);
        }

        private static Byte[] PowerSaverData(tPowerSaverStrk inStrk)
        {
            Byte[] strkBytes = HDMComDll.StructureToByteArray(inStrk);
            // A five-byte header whose first byte is 50 comes before the structure, which is the
            // split ByteArrayToGateDataPackage makes; the other header bytes stay zero.
            Byte[] packageBytes = new Byte[5 + strkBytes.Length];
            packageBytes[0] = 50;
            strkBytes.CopyTo(packageBytes, 5);
            return packageBytes;
        }

        private static String PkgLine(String inNamespace, String inName, Boolean inLocal, Byte[] inData)
        {
            // Builds the PKG line that the gate client parses: version 1, the current ticks, 1 or
            // 0 for local, and the data in Base64.
            return "PKG " + inNamespace + " " + inName + " 1 " + DateTime.Now.Ticks + (inLocal ? " 1 " : " 0 ") + Convert.ToBase64String(inData);
        }

        private static void AssertPortClosed(Int32 inPort)
        {
            // A refused connection throws SocketException, which shows that nothing listens on the
            // port any more.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", inPort));
        }
        #endregion

        [Fact]
        public void ConsoleStartPrintsItsStepsAndEndWrapperStopsThem()
        {
            // Starts and ends at once with no proxy listening and no licence. The asserts check
            // each printed step and that neither native DLL was loaded.
            HandlingWrapper handling = StartConsole();
            handling.EndWrapper();

            String text = Text;
            Assert.Contains("Unable to prepare firewall", text);
            Assert.Contains("Initialising RENLETIA.remote Proxy connection: " + Environment.NewLine + "\t   Proxy=127.0.0.1:25650", text);
            Assert.Contains("The RENLETIA central service needs to be licensed!", text);
            Assert.False(handling.DLLHasBeenLoaded || handling.DLL9HasBeenLoaded);
            Assert.Contains("Client update webserver started", text);
            Assert.Contains("Update FTP server started", text);
            Assert.Contains("Connection to RENLETIA.remote Proxy has been closed", text);
            Assert.Contains("Update FTP server stopped", text);
            Assert.DoesNotContain("An Error occurred", text);
            // Both update servers must have released their ports: 25651 for the web server and
            // 25649 for FTP.
            AssertPortClosed(25651);
            AssertPortClosed(25649);
        }

        [Fact]
        public void UpdateServersServeTheUpdateFolder()
        {
            HandlingWrapper handling = StartConsole();
            try
            {
                // Writes into the folder the FTP server serves. The test expects the web server on
                // 25651 to hand out the same file.
                File.WriteAllText(Path.Combine(Application.StartupPath, "Update\\RENLETIA\\", "client.upd"), "update 1");
                using (WebClient theClient = new WebClient())
                {
                    Assert.Equal("update 1", theClient.DownloadString("http://127.0.0.1:25651/client.upd"));
                    // A missing file gives 404, which WebClient raises as a WebException that
                    // still carries the response.
                    WebException missing = Assert.Throws<WebException>(() => theClient.DownloadString("http://127.0.0.1:25651/missing.upd"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);

                    Assert.Equal("update 1", theClient.DownloadString("ftp://127.0.0.1:25649/client.upd"));
                }
                FtpWebRequest listing = (FtpWebRequest)WebRequest.Create("ftp://127.0.0.1:25649/");
                listing.Method = WebRequestMethods.Ftp.ListDirectory;
                using (StreamReader listed = new StreamReader(listing.GetResponse().GetResponseStream()))
                {
                    Assert.Contains("client.upd", listed.ReadToEnd());
                }
            }
            finally
            {
                handling.EndWrapper();
            }
        }

        [Fact]
        public void ServiceStartsAndStopsTheWrapper()
        {
            HDGUARDremoteServiceService service = new HDGUARDremoteServiceService();
            // Invoking ServiceBase's protected method through reflection still dispatches to the
            // service's override.
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new Object[] { new String[0] });
            Assert.True(HDMComDll.GetInstance(false).theiUpdWebServer.IsRunning());
            Assert.NotNull(HDMComDll.GetInstance(false).theUpdFTPServer);

            typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            // OnStop must clear both server fields of the singleton, and in service mode nothing
            // is printed to the console.
            Assert.Null(HDMComDll.GetInstance(false).theiUpdWebServer);
            Assert.Null(HDMComDll.GetInstance(false).theUpdFTPServer);
            Assert.Equal("", Text);

            // the wrapper shuts itself down, as when its licence is no longer valid: the service stops
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new Object[] { new String[0] });
            ((HandlingWrapper)typeof(HDGUARDremoteServiceService).GetField("handling", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).ShutdownEvent.Set();
            // Setting ShutdownEvent directly through the private field stands for a licence that
            // ran out. The loop gives the thread-pool wait up to 5 s, 100 times 50 ms, to stop the
            // service.
            for (Int32 i = 0; i < 100 && HDMComDll.GetInstance(false).theUpdFTPServer != null; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Null(HDMComDll.GetInstance(false).theUpdFTPServer);
        }

        [Fact]
        public void ProxyConnectionIsReportedAndRestored()
        {
            HandlingWrapper handling = StartConsole();
            try
            {
                // No listener is running yet, so the first attempt fails. After Proxy.Start, the
                // gate client's retry every 2 s gets through.
                WaitForText("Connection to RENLETIA.remote Proxy failed");
                Proxy.Start();
                StreamWriter toMaster;
                // Disposing the reader closes the connection cleanly, so the client reads end of
                // stream and reports a disconnect.
                AcceptMaster(out toMaster).Dispose();
                WaitForText("Connection to RENLETIA.remote Proxy established");
                WaitForText("Connection to RENLETIA.remote Proxy has been disconnected");

                // After a clean disconnect the gate client's own loop ends. This second connection
                // therefore comes from the wrapper connecting again, which the count of two
                // Initialising messages shows.
                AcceptMaster(out toMaster);
                Assert.Equal(2, Text.Split(new String[] { "Initialising RENLETIA.remote Proxy connection" }, StringSplitOptions.None).Length - 1);
                // A linger time of 0 makes Close send a reset instead of a clean close, so the
                // client's read throws and it reports the connection lost. It then retries by
                // itself, and the next AcceptMaster waits for that retry.
                Master.Client.LingerState = new LingerOption(true, 0);
                Master.Client.Close();
                WaitForText("Connection to RENLETIA.remote Proxy lost");
                AcceptMaster(out toMaster);
            }
            finally
            {
                handling.EndWrapper();
            }
            Assert.Contains("Connection to RENLETIA.remote Proxy has been closed", Text);
        }

        [Fact]
        public void ClientListIsPrintedAndLocalClientsStartOffline()
        {
            Proxy.Start();
            HandlingWrapper handling = StartConsole();
            try
            {
                StreamWriter toMaster;
                AcceptMaster(out toMaster);
                Byte[] longNameLen = ClientData("pc03", 0);
                longNameLen[5] = 70;                                                                // a name length past the 64 name bytes
                toMaster.WriteLine(PkgLine("RENLETIA", "PC01", true, ClientData("pc01", 1)));
                toMaster.WriteLine(PkgLine("RENLETIA", "PC03", true, longNameLen));
                toMaster.WriteLine(PkgLine("RENLETIATrial", "PC02", false, ClientData("pc02", 1)));
                toMaster.WriteLine();
                // The blank line ends the batch, and the batch reaches the wrapper in one
                // callback. Once PC02's line is printed, the wrapper has seen the batch.
                WaitForText("[Trial] PC02");
                Assert.Contains("[RENLETIA] PC03           Online: False", Text);
                // Local clients from the first batch print their online flag as received but are
                // stored back with Online 0. The non-local trial client keeps 1.
                Assert.Contains("[RENLETIA] PC01           Online: True  Timestamp: " + DateTime.Now.ToString("MM/dd/yy"), Text);
                GateClient theGateClient = HDMComDll.GetInstance(false).theGateClient;
                Assert.Equal(0, SharedFunctions.ConvertClientDataToClientDataDefault(theGateClient.getPackage("RENLETIA", "PC01").Data).Online);
                Assert.Equal(1, SharedFunctions.ConvertClientDataToClientDataDefault(theGateClient.getPackage("RENLETIATrial", "PC02").Data).Online);

                // the same block from a multicast client becomes its local package
                GCHandle pinned = GCHandle.Alloc(longNameLen, GCHandleType.Pinned);
                // The block with NameLen 70 goes to the multicast callback. GetClientName cuts the
                // name to the 64 Name bytes and trims the NULs, so the package name becomes pc03.
                HDMComDll.GetInstance(false).ClientMCB(pinned.AddrOfPinnedObject(), longNameLen.Length);
                pinned.Free();
                Assert.NotNull(theGateClient.getPackage("RENLETIA", "pc03"));

                // after the first batch, a local client stays as it is sent
                toMaster.WriteLine(PkgLine("RENLETIA", "PC01", true, ClientData("pc01", 1)));
                // A count of 2 waits for PC01 to be printed a second time, which happens only
                // after this batch is handled.
                toMaster.WriteLine();
                WaitForText("[RENLETIA] PC01", 2);
                Assert.Equal(1, SharedFunctions.ConvertClientDataToClientDataDefault(theGateClient.getPackage("RENLETIA", "PC01").Data).Online);
            }
            finally
            {
                handling.EndWrapper();
            }
        }

        [Fact]
        public void PowerSaverSendsDueWakeOnLanAndShutdown()
        {
            Proxy.Start();
            // A 1-second power-saver wait makes the due actions go out within the test's waits.
            HandlingWrapper handling = StartConsole(1);
            try
            {
                StreamWriter toMaster;
                StreamReader master = AcceptMaster(out toMaster);
                tPowerSaverStrk strPS = new tPowerSaverStrk();
                strPS.WOLEnabled = true;
                // Year 1900 + 0x7F with the current time of day, so by the day rules of the next
                // test WOL is due on every day, and due now.
                strPS.WOLTimeOADate = new DateTime(1900 + 0x7F, 1, 1).Add(DateTime.Now.TimeOfDay).ToOADate();
                strPS.ShutdownEnabled = true;
                strPS.ShutdownTimeOADate = DateTime.Now.ToOADate();
                // PC+01 is the URL-encoded form of the client name "PC 01", which is the same form
                // OnClientData produces.
                toMaster.WriteLine(PkgLine("RENLETIA", "PC+01", true, ClientData("PC 01", 0)));
                toMaster.WriteLine(PkgLine("RENLETIA_EXTENDEDDATA", "PC+01_POWERSAVERDATA", true, PowerSaverData(strPS)));
                toMaster.WriteLine();
                WaitForText("Got PowerSaver package for [RENLETIA] PC 01");

                // Shutdown must come before WOL. Both go to the client package rather than the
                // extended one. Shutdown is SIMPLE followed by the Base64 of "SHUTDOWN" with a
                // trailing NUL.
                Assert.Equal("ACTION RENLETIA PC+01 SIMPLE" + Convert.ToBase64String(Encoding.Default.GetBytes("SHUTDOWN\0")), master.ReadLine());
                Assert.Equal("ACTION RENLETIA PC+01 WAKEONLAN", master.ReadLine());
                Assert.Contains("Sending Shutdown to: [RENLETIA] PC 01", Text);
                Assert.Contains("Sending WOL to: [RENLETIA] PC 01", Text);
            }
            finally
            {
                handling.EndWrapper();
            }
        }

        [Fact]
        public void PowerSaverScheduleFollowsTheDayRules()
        {
            // The client package is set straight on the singleton gate client, so the wrapper can
            // find PC01 when the extended package arrives.
            HDMComDll.GetInstance(true).theGateClient.setPackage("RENLETIA", "PC01", ClientData("PC01", 0));
            tPowerSaverStrk strPS = new tPowerSaverStrk();
            strPS.WOLEnabled = true;
            strPS.WOLTimeOADate = new DateTime(1900 + 0x45, 1, 1, 7, 0, 0).ToOADate();             // bit 0 Monday, bit 2 Wednesday, bit 6 Sunday
            strPS.Task1_WOLEnabled = true;
            strPS.Task1_WOLTimeOADate = new DateTime(1960, 1, 1, 6, 30, 0, 0x22).ToOADate();       // 1960: bit 1 Monday, bit 5 Friday
            strPS.Task2_WOLEnabled = true;
            strPS.Task2_WOLTimeOADate = new DateTime(1950, 1, 6, 8, 15, 0).ToOADate();             // 1950: on its own week day
            strPS.Task3_WOLEnabled = true;
            strPS.Task3_WOLTimeOADate = new DateTime(1907, 1, 1, 9, 0, 0).ToOADate();              // 1907: daily
            GatePackage extended = new GatePackage();
            extended.Namespace = "RENLETIA_EXTENDEDDATA";
            extended.Name = "PC01_POWERSAVERDATA";
            extended.Version = 1;
            extended.Data = PowerSaverData(strPS);

            HandlingWrapper handling = new HandlingWrapper();
            handling.ConsoleMode = true;
            // OnPackageUpdate is called directly, without StartWrapper, and only the printout is
            // checked.
            handling.OnPackageUpdate(new List<GatePackage> { extended });
            // The main WOL time shows seconds, while task times show hours and minutes only. Task
            // 2 names the week day of its own date in full.
            Assert.Contains("Got PowerSaver package for [RENLETIA] PC01" + Environment.NewLine +
                            "\t\tWOL:\tMo,We,Su\t07:00:00" + Environment.NewLine +
                            "\t\tTask 1 WOL:\tMo,Fr\t06:30" + Environment.NewLine +
                            "\t\tTask 2 WOL:\tFriday\t08:15" + Environment.NewLine +
                            "\t\tTask 3 WOL:\tdaily\t09:00", Text);

            strPS.WOLTimeOADate = new DateTime(1900 + 0x7F, 1, 1).ToOADate();                      // all seven days
            // A year that fits none of the forms above makes task 1 print invalid.
            strPS.Task1_WOLTimeOADate = new DateTime(1970, 1, 1).ToOADate();
            extended.Data = PowerSaverData(strPS);
            handling.OnPackageUpdate(new List<GatePackage> { extended });
            Assert.Contains("WOL:\tMo,Tu,We,Th,Fr,Sa,Su\t", Text);
            Assert.Contains("Task 1 WOL:\tinvalid", Text);
        }
    }
}

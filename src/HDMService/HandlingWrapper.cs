/*
 * Runs the service's core: it connects a gate client to the remote proxy, starts two native
 * multicast servers when a license is present, and starts an update web server, an FTP server and
 * two background threads. Gate callbacks store the power-saving schedules of local clients in
 * PowerSaverDict. The power-saver thread scans that dictionary every four minutes and sends
 * shutdown and wake actions back through the same gate client. The validation thread reloads the
 * license at each date change and sets ShutdownEvent once it is gone. StartWrapper creates
 * ShutdownEvent, so it must run before EndWrapper, which raises the flag both threads poll and
 * then tears down the connection, the native library and the servers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using RdtGateLib;
using RdtGate;
using HDMShare;
using System.Threading;
using System.ComponentModel;
using System.Net;
using System.Web;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Principal;
using NetFwTypeLib;

namespace HDMService
{
    /// <summary>
    /// Its fields are used by the gate callbacks, the two worker threads and the start and stop
    /// calls. The code takes locks on PowerSaverDict and CurrentGateClient around the shared work.
    /// </summary>
    class HandlingWrapper
    {
        #region Variablen

        /// <summary>
        /// When true, ConsoleTextOut writes to the console, and connection and load errors are
        /// printed instead of being written to the event log.
        /// </summary>
        internal Boolean ConsoleMode;
        /// <summary>
        /// True only if the first native multicast init in StartWrapper returned 0. The validation
        /// thread checks only when this or DLL9HasBeenLoaded is set, and EndWrapper uses it to
        /// decide whether an unload error is reported.
        /// </summary>
        internal Boolean DLLHasBeenLoaded;
        /// <summary>
        /// Set like DLLHasBeenLoaded, from the second native init. The validation thread reads it.
        /// </summary>
        internal Boolean DLL9HasBeenLoaded;

        /// <summary>
        /// Stays null when the event source could not be created or opened, and WriteErrorToLog
        /// then drops messages.
        /// </summary>
        private EventLog myEventLog = null;
        /// <summary>
        /// Previous state seen by OnConnectionChange. It is used to print "connecting" only once
        /// and to log only transitions away from a connected state.
        /// </summary>
        private RdtGateConnectionState LastConnectionState;

        /// <summary>
        /// Four minutes, the sleep period of both worker loops.
        /// </summary>
        private TimeSpan PowerSaverWaitTime = new TimeSpan(0, 4, 0);
        /// <summary>
        /// Fetched from the shared singleton when the wrapper is constructed, so callbacks, workers
        /// and teardown all use one gate client.
        /// </summary>
        private GateClient CurrentGateClient = HDMComDll.GetInstance(true).theGateClient;

        private Thread PowerSaverThread;
        private Thread ValidationThread;
        /// <summary>
        /// Set by EndWrapper. Both worker loops poll it every 200 ms while waiting and leave their
        /// outer loop once it is true.
        /// </summary>
        private Boolean ServiceIsShuttingDown = false;

        /// <summary>
        /// Created in StartWrapper. It is set by EndWrapper, and by the validation thread when the
        /// license has disappeared.
        /// </summary>
        internal ManualResetEvent ShutdownEvent = null;

        /// <summary>
        /// Power-saving schedules keyed by URL-decoded client name. OnPackageUpdate fills it and
        /// WorkThroughPowerSaving reads it, both while holding a lock on the dictionary itself.
        /// </summary>
        private Dictionary<String, NamespaceAndPowerSaver> PowerSaverDict = new Dictionary<string, NamespaceAndPowerSaver>();
        /// <summary>
        /// Pairs a client's gate namespace with its decoded power-saver record, so the worker can
        /// look up the client's package again by namespace and name.
        /// </summary>
        internal struct NamespaceAndPowerSaver
        {
            internal String Namespace;
            internal tPowerSaverStrk PowerSaverStrk;
        }
        #endregion

        #region Worker Threads
        /// <summary>
        /// Re-checks the license once per calendar day. previousClockTime starts at the current
        /// time, so the first check comes only after the date changes: a service started at 22:00
        /// first validates on the first pass after midnight. Between passes the thread sleeps until
        /// mustBeHereUntil, which moves forward four minutes per pass from the last date change.
        /// </summary>
        private void ValidateLicensingWorkerThread()
        {
            // Serves only as a 200 ms wait timer, and only this thread sets it to end the wait.
            ManualResetEvent hasToWaitABit = new ManualResetEvent(false);

            DateTime previousClockTime = DateTime.Now;
            DateTime mustBeHereUntil = previousClockTime;
            while (!ServiceIsShuttingDown)
            {
                // Compares calendar dates, so a clock set back to an earlier day also counts as a
                // change.
                if (previousClockTime.Date != DateTime.Now.Date)
                {
                    // Validation is skipped when neither native server loaded, but the date is
                    // still advanced below.
                    if (DLLHasBeenLoaded || DLL9HasBeenLoaded)
                    {
                        ConsoleTextOut("Validation");
                        Options theOptions = new HDMShare.Options();
                        // The token passed to Authenticate is the current tick count plus
                        // 20,000,000 ticks (two seconds), encrypted by
                        // SharedFunctions.CryptString. As everywhere else in this class,
                        // Authenticate is called before LoadOptions.
                        theOptions.Authenticate(SharedFunctions.CryptString(Convert.ToString(System.DateTime.Now.Ticks + 20000000), "OPTIONS_AUTH_KEY_PLACEHOLDER"));
                        theOptions.LoadOptions();
                        // A null, empty or whitespace license counts as invalid.
                        if (string.IsNullOrWhiteSpace(theOptions.GetLicense()))
                        {
                            //License is no longer valid. Will exit
                            ConsoleTextOut("Validation failed");
                            // This only sets the event; the loop keeps running until
                            // ServiceIsShuttingDown becomes true.
                            ShutdownEvent.Set();
                        }
                    }
                    previousClockTime = DateTime.Now;
                    // Restarts the four-minute schedule from the moment of validation.
                    mustBeHereUntil = previousClockTime;
                }
                // Example: a date change at 00:00:10 gives deadlines of 00:04:10, 00:08:10 and so
                // on. If the clock jumps forward, the deadline is already past, and the following
                // passes run back to back until it catches up.
                mustBeHereUntil = mustBeHereUntil.Add(PowerSaverWaitTime);
                do
                {   //Wait for Shutdown, or kickstart if pc clock was adjusted
                    // The event is set only inside this check, so WaitOne times out every 200 ms
                    // until the deadline passes or shutdown starts.
                    if (mustBeHereUntil < DateTime.Now || ServiceIsShuttingDown) hasToWaitABit.Set();
                } while (!hasToWaitABit.WaitOne(200, false));
                // Reset so that the next pass waits again instead of falling straight through.
                hasToWaitABit.Reset();
            }
        }
        /// <summary>
        /// Every four minutes, scans all stored schedules. For each client whose shutdown or wake
        /// time falls within the match window around now, it fetches the client's gate package and
        /// sends the matching action. The whole scan, gate calls included, runs under the lock on
        /// PowerSaverDict, so OnPackageUpdate waits for that lock until a pass ends.
        /// </summary>
        private void WorkThroughPowerSaving()
        {
            ManualResetEvent hasToWaitABit = new ManualResetEvent(false);

            while (!ServiceIsShuttingDown)
            {
                // Taken before the scan, so the four-minute period is measured from the start of
                // the pass and includes the time spent sending.
                DateTime previousClockTime = DateTime.Now;
                DateTime mustBeHereUntil;
                DateTime now;
                lock (this.PowerSaverDict)
                {
                    // One timestamp for the whole pass, so every client is compared against the
                    // same now.
                    now = DateTime.Now;
                    foreach (KeyValuePair<String, NamespaceAndPowerSaver> powerSaverDicItem in PowerSaverDict)
                    {
                        // Any of the four wake sources can set this flag, and at most one wake
                        // action is sent per client per pass.
                        Boolean SendFlag = false;

                        // The shutdown time is matched by time of day only; no weekday is checked.
                        if (powerSaverDicItem.Value.PowerSaverStrk.ShutdownEnabled)
                        {
                            TimeSpan tspan = powerSaverDicItem.Value.PowerSaverStrk.ShutdownTime.TimeOfDay;
                            tspan = tspan.Subtract(now.TimeOfDay);
                            // Match window: the minutes component of scheduled time minus current
                            // time must be within ±2. With 07:30:00 scheduled and 07:28:10 now,
                            // the difference is 00:01:50 with Minutes 1, so it passes. A
                            // difference of 03:01:00 also has Minutes 1; the Hours test below
                            // rules that case out.
                            if (Math.Abs(tspan.Minutes) <= 2)
                            {
                                tspan = powerSaverDicItem.Value.PowerSaverStrk.ShutdownTime.TimeOfDay;
                                tspan = tspan.Subtract(now.TimeOfDay);
                                // Requires the difference to be under one hour, which completes
                                // the window test.
                                if (tspan.Hours == 0)
                                {
                                    // The lookup and the send are serialized with the other users
                                    // of the gate client.
                                    lock (CurrentGateClient)
                                    {
                                        // Gate packages are named by the URL-encoded client name,
                                        // while the dictionary key is decoded, so the key is
                                        // encoded here.
                                        GatePackage pack = CurrentGateClient.getPackage(powerSaverDicItem.Value.Namespace, HttpUtility.UrlEncode(powerSaverDicItem.Key));
                                        if (pack != null)
                                        {
                                            tClientDataDefault strk = SharedFunctions.ConvertClientDataToClientDataDefault(pack.Data);
                                            ConsoleTextOut("Sending Shutdown to: [" + powerSaverDicItem.Value.Namespace + "] " + powerSaverDicItem.Key);
                                            // Clients reporting version 9001000 or higher receive
                                            // the shutdown with an empty password. Older clients
                                            // get the first 32 bytes of their stored PWD field in
                                            // Base64.
                                            if (strk.Version >= 9001000)
                                            {
                                                CurrentGateClient.sendAction(GetSimpleSendString(PackageKind.GetPackageKindString(53), String.Empty), pack);
                                            }
                                            else
                                            {
                                                // Convert.ToBase64String with offset 0 and length 32
                                                // needs PWD to hold at least 32 bytes, otherwise it
                                                // throws.
                                                String hashPass = Convert.ToBase64String(strk.PWD, 0, 32).TrimEnd(new Char[] { (char)0x00 });
                                                CurrentGateClient.sendAction(GetSimpleSendString(PackageKind.GetPackageKindString(53), hashPass), pack);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The main wake entry keeps its weekday mask in the year: Year minus 1900
                        // gives the bits, and BitIsSetForTodayInsideYearField checks them against
                        // today.
                        if (powerSaverDicItem.Value.PowerSaverStrk.WOLEnabled && BitIsSetForTodayInsideYearField(powerSaverDicItem.Value.PowerSaverStrk.WOLTime.Year - 1900, now.DayOfWeek))
                        {
                            TimeSpan tspan = powerSaverDicItem.Value.PowerSaverStrk.WOLTime.TimeOfDay;
                            tspan = tspan.Subtract(now.TimeOfDay);
                            if (Math.Abs(tspan.Minutes) <= 2)
                            {
                                tspan = powerSaverDicItem.Value.PowerSaverStrk.WOLTime.TimeOfDay;
                                tspan = tspan.Subtract(now.TimeOfDay);
                                if (tspan.Hours == 0)
                                {
                                    SendFlag = true;
                                }
                            }
                        }
                        // Task entries encode their recurrence in the year. 1907 matches every
                        // day, 1950 matches the weekday of the stored date itself, and 1960 takes
                        // a weekday mask from the Millisecond field, read by DayBitIsSetForToday.
                        // Any other year never matches.
                        if (powerSaverDicItem.Value.PowerSaverStrk.Task1_WOLEnabled)
                        {
                            if (powerSaverDicItem.Value.PowerSaverStrk.Task1_WOLTime.Year == 1907 ||
                                (powerSaverDicItem.Value.PowerSaverStrk.Task1_WOLTime.Year == 1950 && powerSaverDicItem.Value.PowerSaverStrk.Task1_WOLTime.DayOfWeek == now.DayOfWeek) ||
                                (powerSaverDicItem.Value.PowerSaverStrk.Task1_WOLTime.Year == 1960 && DayBitIsSetForToday(powerSaverDicItem.Value.PowerSaverStrk.Task1_WOLTime.Millisecond, now.DayOfWeek)))
                            {
                                // Same window of ±2 minutes and under one hour as the shutdown
                                // check.
                                TimeSpan tspan = powerSaverDicItem.Value.PowerSaverStrk.Task1_WOLTime.TimeOfDay;
                                tspan = tspan.Subtract(now.TimeOfDay);
                                if (Math.Abs(tspan.Minutes) <= 2)
                                {
                                    tspan = powerSaverDicItem.Value.PowerSaverStrk.Task1_WOLTime.TimeOfDay;
                                    tspan = tspan.Subtract(now.TimeOfDay);
                                    if (tspan.Hours == 0)
                                    {
                                        SendFlag = true;
                                    }
                                }
                            }
                        }
                        // Same recurrence rules and time window as task 1.
                        if (powerSaverDicItem.Value.PowerSaverStrk.Task2_WOLEnabled)
                        {
                            if (powerSaverDicItem.Value.PowerSaverStrk.Task2_WOLTime.Year == 1907 ||
                                (powerSaverDicItem.Value.PowerSaverStrk.Task2_WOLTime.Year == 1950 && powerSaverDicItem.Value.PowerSaverStrk.Task2_WOLTime.DayOfWeek == now.DayOfWeek) ||
                                (powerSaverDicItem.Value.PowerSaverStrk.Task2_WOLTime.Year == 1960 && DayBitIsSetForToday(powerSaverDicItem.Value.PowerSaverStrk.Task2_WOLTime.Millisecond, now.DayOfWeek)))
                            {
                                TimeSpan tspan = powerSaverDicItem.Value.PowerSaverStrk.Task2_WOLTime.TimeOfDay;
                                tspan = tspan.Subtract(now.TimeOfDay);
                                if (Math.Abs(tspan.Minutes) <= 2)
                                {
                                    tspan = powerSaverDicItem.Value.PowerSaverStrk.Task2_WOLTime.TimeOfDay;
                                    tspan = tspan.Subtract(now.TimeOfDay);
                                    if (tspan.Hours == 0)
                                    {
                                        SendFlag = true;
                                    }
                                }
                            }
                        }
                        // Same recurrence rules and time window as task 1.
                        if (powerSaverDicItem.Value.PowerSaverStrk.Task3_WOLEnabled)
                        {
                            if (powerSaverDicItem.Value.PowerSaverStrk.Task3_WOLTime.Year == 1907 ||
                                (powerSaverDicItem.Value.PowerSaverStrk.Task3_WOLTime.Year == 1950 && powerSaverDicItem.Value.PowerSaverStrk.Task3_WOLTime.DayOfWeek == now.DayOfWeek) ||
                                (powerSaverDicItem.Value.PowerSaverStrk.Task3_WOLTime.Year == 1960 && DayBitIsSetForToday(powerSaverDicItem.Value.PowerSaverStrk.Task3_WOLTime.Millisecond, now.DayOfWeek)))
                            {
                                TimeSpan tspan = powerSaverDicItem.Value.PowerSaverStrk.Task3_WOLTime.TimeOfDay;
                                tspan = tspan.Subtract(now.TimeOfDay);
                                if (Math.Abs(tspan.Minutes) <= 2)
                                {
                                    tspan = powerSaverDicItem.Value.PowerSaverStrk.Task3_WOLTime.TimeOfDay;
                                    tspan = tspan.Subtract(now.TimeOfDay);
                                    if (tspan.Hours == 0)
                                    {
                                        SendFlag = true;
                                    }
                                }
                            }
                        }

                        // If the gate has no package for the client, the wake is skipped without
                        // any output.
                        if (SendFlag)
                        {
                            GatePackage pack = CurrentGateClient.getPackage(powerSaverDicItem.Value.Namespace, HttpUtility.UrlEncode(powerSaverDicItem.Key));
                            if (pack != null)
                            {
                                lock (CurrentGateClient)
                                {
                                    ConsoleTextOut("Sending WOL to: [" + powerSaverDicItem.Value.Namespace + "] " + powerSaverDicItem.Key);
                                    // The wake action is sent as the bare package-kind string,
                                    // without the SIMPLE wrapping used for shutdown.
                                    CurrentGateClient.sendAction(PackageKind.GetPackageKindString(51), pack);
                                }
                            }
                        }
                    }
                }

                // Unlike in the validation thread, the deadline is anchored to the start of this
                // pass. If the clock moves forward past it, the wait ends at the next 200 ms poll;
                // a clock set back makes this one wait longer.
                mustBeHereUntil = previousClockTime.Add(PowerSaverWaitTime);
                do
                {   //Wait for Shutdown, or kickstart if pc clock was adjusted
                    if (mustBeHereUntil < DateTime.Now || ServiceIsShuttingDown) hasToWaitABit.Set();
                } while (!hasToWaitABit.WaitOne(200, false));
                // Reset so that the next pass waits the full period again.
                hasToWaitABit.Reset();


            }
        }
        #endregion
        #region Helper-Funcs

        /// <summary>
        /// Reads a weekday mask in DayOfWeek numbering: bit 0 is Sunday, bit 1 Monday, up to bit 6
        /// for Saturday. Example: mask 62 (0x3E) is true Monday through Friday and false on
        /// Saturday and Sunday. Only today's bit matters; other bits are ignored.
        /// </summary>
        private Boolean DayBitIsSetForToday(Int32 inDayBitMask, DayOfWeek inToday)
        {
            Int32 OneBit = 1 << (Int32)inToday;
            return (inDayBitMask & OneBit) == OneBit;
        }
        /// <summary>
        /// Reads the Monday-first mask kept in a year field. Monday is bit 0 (0x01) through
        /// Saturday at bit 5 (0x20), and Sunday, which is 0 in DayOfWeek, moves to bit 6 (0x40).
        /// Example: year 1931 gives mask 31 (0x1F), which is true Monday to Friday only.
        /// </summary>
        private Boolean BitIsSetForTodayInsideYearField(Int32 inDayBitMask, DayOfWeek inToday)
        {
            Int32 OneBit;
            if (inToday == DayOfWeek.Sunday)
            {
                OneBit = 0x40;
            }
            else
            {
                // Shifts by the DayOfWeek number minus one, so Wednesday (3) gives 1 << 2 = 0x04.
                OneBit = (1 << ((Int32)inToday)-1);
            }
            return (inDayBitMask & OneBit) == OneBit;
        }
        /// <summary>
        /// Builds the SIMPLE payload: the action bytes, one zero byte as separator, then the
        /// password bytes, all in the system default code page. The bytes are Base64-encoded and
        /// prefixed with "SIMPLE". Example: action "AB" with password "x" gives bytes 41 42 00 78
        /// and the result "SIMPLEQUIAeA==".
        /// </summary>
        public String GetSimpleSendString(String inAction, String inPassword)
        {
            Byte[] actionAsByteArray = System.Text.Encoding.Default.GetBytes(inAction);
            Byte[] passwordAsByteArray = System.Text.Encoding.Default.GetBytes(inPassword);
            Byte[] retByte = new Byte[actionAsByteArray.Length + 1 + passwordAsByteArray.Length];
            actionAsByteArray.CopyTo(retByte, 0);
            // Writes the separator explicitly, although a new byte array is already zero-filled.
            retByte[actionAsByteArray.Length] = 0x00;
            for (Int32 i = 0; i < passwordAsByteArray.Length; i++)
            {
                retByte[actionAsByteArray.Length + 1 + i] = passwordAsByteArray[i];
            }
            return "SIMPLE" + Convert.ToBase64String(retByte);
        }

        #endregion
        #region EventLog
        /// <summary>
        /// Does nothing when the event log could not be set up in StartWrapper.
        /// </summary>
        private void WriteErrorToLog(String inErrorText, EventLogEntryType inEventLogEntryType)
        {
            if (this.myEventLog != null)
            {
                myEventLog.WriteEntry(inErrorText, inEventLogEntryType);
            }
        }
        #endregion
        #region Callbacks

        /// <summary>
        /// Gate client callback for connection state changes. It prints progress and writes
        /// event-log errors only when a connected state drops while the service runs outside
        /// console mode. On "disconnected" it reconnects at once using freshly loaded options.
        /// LastConnectionState is updated last, so every comparison in the switch sees the previous
        /// state.
        /// </summary>
        public void OnConnectionChange(RdtGateConnectionState state)
        {
            switch (state)
            {
                case RdtGateConnectionState.connecting:
                    // The first connecting event prints a full line. Repeats print only a dot on
                    // the same line, so retries show as a growing row of dots.
                    if (this.LastConnectionState != RdtGateConnectionState.connecting)
                    {
                        ConsoleTextOut("Trying to connect to RENLETIA.remote Proxy");
                    }
                    else
                    {
                        ConsoleTextOut(false, false, ".");
                    }
                    break;
                case RdtGateConnectionState.connected:
                    ConsoleTextOut("Connection to RENLETIA.remote Proxy established");
                    break;
                case RdtGateConnectionState.connfailed:
                    if (this.LastConnectionState != RdtGateConnectionState.connfailed)
                    {
                        ConsoleTextOut("Connection to RENLETIA.remote Proxy failed");
                    }
                    // Logged only on a change from connected to connfailed, so repeated failures
                    // while already down do not flood the event log.
                    if (this.LastConnectionState == RdtGateConnectionState.connected && ServiceIsShuttingDown == false && ConsoleMode == false)
                    {
                        this.WriteErrorToLog("RENLETIA.master Service failed to connect to the RENLETIA.remote Proxy.", EventLogEntryType.Error);
                    }
                    break;
                case RdtGateConnectionState.disconnected:
                    // In console mode the message is printed and no event-log entry is written.
                    if (ConsoleMode == true)
                    {
                        ConsoleTextOut("Connection to RENLETIA.remote Proxy has been disconnected");
                    }
                    else
                    {
                        if (this.LastConnectionState == RdtGateConnectionState.connected && ServiceIsShuttingDown == false)
                        {
                            this.WriteErrorToLog("RENLETIA.master Service has been disconnected from RENLETIA.remote Proxy", EventLogEntryType.Error);
                        }
                    }
                    //Reconnect now
                    Options theOptions = new Options();
                    theOptions.Authenticate(SharedFunctions.CryptString(Convert.ToString(System.DateTime.Now.Ticks + 20000000),
                                "OPTIONS_AUTH_KEY_PLACEHOLDER"));
                    theOptions.LoadOptions();
                    // Reconnects using the master signature from the options. The returned tag is
                    // split at semicolons and printed one item per indented line.
                    String ConnectTag = SharedFunctions.ConnectToTheGate(theOptions.MasterSignature);
                    ConsoleTextOut("Initialising RENLETIA.remote Proxy connection: " +
                                   Environment.NewLine + "\t   " +
                                   ConnectTag.Trim(new Char[] { ';' }).Replace(";", Environment.NewLine + "\t   ")
                                   );
                    break;
                case RdtGateConnectionState.lost:
                    ConsoleTextOut("Connection to RENLETIA.remote Proxy lost");
                    if (this.LastConnectionState == RdtGateConnectionState.connected && ServiceIsShuttingDown == false && this.ConsoleMode == false)
                    {
                        this.WriteErrorToLog("RENLETIA.master Service lost connection to the RENLETIA.remote Proxy.", EventLogEntryType.Error);
                    }
                    break;
                case RdtGateConnectionState.closed:
                    ConsoleTextOut("Connection to RENLETIA.remote Proxy has been closed");
                    break;
            }
            // Stored after the switch so the next call compares against this state.
            this.LastConnectionState = state;
        }

        /// <summary>
        /// Strips the package-kind suffix from a package name: it finds the kind string and drops
        /// it, together with the one character before it and everything after. Example: with a kind
        /// string "K", the name "PC01_K" gives "PC01". A name that does not contain the kind string
        /// is returned unchanged.
        /// </summary>
        private String GetClearedClientname(String inClientname, Byte inPackKind)
        {
            String AppendedString = PackageKind.GetPackageKindString(inPackKind);
            String ClearedClientname = inClientname;
            Int32 IndexPos = inClientname.IndexOf(AppendedString);
            if (IndexPos >= 0)
            {
                ClearedClientname = inClientname.Remove(IndexPos - 1);
            }
            return ClearedClientname;
        }
        /// <summary>
        /// Gate client callback for changed packages. Plain client packages are printed as a status
        /// line, and while the gate client is still initialising, local ones are forced offline in
        /// their stored data. Packages in a namespace ending in _EXTENDEDDATA carry a gate data
        /// package. A kind-50 reply with return code 0 is decoded into a power-saver record and
        /// stored in PowerSaverDict for the matching local client.
        /// </summary>
        public void OnPackageUpdate(List<GatePackage> updatedPackages)
        {
            Int16 ChangedPackageNumber = 0;
            foreach (GatePackage package in updatedPackages)
            {
                ChangedPackageNumber++;
                // Packages that are empty or have version 0 or lower are skipped entirely.
                if (package.Data != null && package.Data.Length != 0 && package.Version >= 1)
                {
                    // Only plain client namespaces hold client data. Room, room image, room client
                    // and workgroup client namespaces are excluded, as is any extended-data
                    // namespace.
                    if (package.Namespace.IndexOf("_EXTENDEDDATA") == -1
                        && package.Namespace != "ROOM"
                        && package.Namespace != "ROOMIMAGE"
                        && package.Namespace != "ROOMCLIENTS"
                        && package.Namespace != "WORKGROUPCLIENTS")
                    {
                        tClientDataDefault strk = SharedFunctions.ConvertClientDataToClientDataDefault(package.Data);
                        // Builds a fixed-width line: PadRight(26) followed by Remove(25) always
                        // yields 25 characters, cutting long names and padding short ones. The
                        // timestamp is read as DateTime ticks.
                        ConsoleTextOut(("[" + package.Namespace.Replace("RENLETIATrial", "Trial") + "] " +
                                                SharedFunctions.GetClientName(strk).ToUpper()).PadRight(26).Remove(25) +
                                                " Online: " + Convert.ToBoolean(strk.Online).ToString().PadRight(6) +
                                                "Timestamp: " + new DateTime(package.TimeStamp).ToString("MM/dd/yy HH:mm:ss"));

                        // During the gate client's init, a local package that reports itself
                        // online is written back to package.Data with Online set to 0. Packages
                        // that are not local keep their flag.
                        if (CurrentGateClient.duringInit && package.isLocal == true && strk.Online != 0)
                        {
                            strk.Online = 0;
                            package.Data = HDMComDll.StructureToByteArray(strk);
                        }
                    }
                    // EndsWith is stricter than the IndexOf test above, so a namespace with
                    // _EXTENDEDDATA in the middle is handled by neither branch.
                    if (package.Namespace.EndsWith("_EXTENDEDDATA"))
                    {
                        GateDataPackage gdpack = HDMComDll.ByteArrayToGateDataPackage(package.Data);
                        // Only kind 50 with return code 0 is handled; all other extended data is
                        // ignored.
                        if (gdpack.Header.Kind == 50 && gdpack.Header.ReturnCode == 0)
                        {
                            tPowerSaverStrk strPS = new tPowerSaverStrk();
                            // The client namespace is the part before _EXTENDEDDATA, e.g.
                            // "NS_EXTENDEDDATA" gives "NS".
                            String ClientNamespace = package.Namespace.Remove(package.Namespace.IndexOf("_EXTENDEDDATA"));
                            // The package name is URL-encoded and carries the kind suffix. The
                            // suffix is stripped first, then the name is decoded to give the
                            // dictionary key.
                            String Clientname = HttpUtility.UrlDecode(GetClearedClientname(package.Name, gdpack.Header.Kind));
                            strPS = (tPowerSaverStrk)HDMComDll.ByteArrayToStructure(gdpack.Data, typeof(tPowerSaverStrk));
                            GatePackage myPack = CurrentGateClient.getPackage(ClientNamespace, HttpUtility.UrlEncode(Clientname));
                            // Schedules are kept only for clients whose own package is local;
                            // unknown and remote clients are ignored.
                            if (myPack != null && myPack.isLocal)
                            {
                                lock (PowerSaverDict)
                                {
                                    //we got a package from a local client
                                    if (PowerSaverDict.ContainsKey(Clientname))
                                    {
                                        // Removing first makes an update replace the old schedule,
                                        // and lets a record with every flag off delete the
                                        // client's entry.
                                        PowerSaverDict.Remove(Clientname);
                                    }
                                    // Any of the eight enable flags keeps the client. The worker
                                    // thread reads ShutdownEnabled, WOLEnabled and the three task
                                    // wake flags.
                                    if (strPS.ShutdownEnabled ||
											strPS.WOLEnabled ||
											strPS.Task1_ShutdownEnabled ||
											strPS.Task1_WOLEnabled ||
											strPS.Task2_ShutdownEnabled ||
											strPS.Task2_WOLEnabled ||
											strPS.Task3_ShutdownEnabled ||
											strPS.Task3_WOLEnabled)
                                    {
                                        ConsoleTextOut("Got PowerSaver package for [" + ClientNamespace + "] " + Clientname + Environment.NewLine + TaskDebugOutput(strPS));
                                        NamespaceAndPowerSaver nap = new NamespaceAndPowerSaver();
                                        nap.Namespace = ClientNamespace;
                                        nap.PowerSaverStrk = strPS;
                                        PowerSaverDict.Add(Clientname, nap);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Renders a power-saver record as tab-indented lines for console output, one per enabled
        /// entry: the main wake days and time, the shutdown time, and each task's recurrence and
        /// time. Day lists are built by appending "Mo," and so on, then trimming the last comma. A
        /// task year other than 1907, 1950 or 1960 prints as "invalid", matching the years for
        /// which the worker never fires.
        /// </summary>
        private String TaskDebugOutput(tPowerSaverStrk inStrk)
        {
            String DebugString = "\t\t";
            if (inStrk.WOLEnabled)
            {
                DebugString = DebugString + "WOL:\t";
                // Days are tested with the same year-field helper the worker uses, so the list
                // shows exactly the days on which the main wake fires.
                if (this.BitIsSetForTodayInsideYearField(inStrk.WOLTime.Year - 1900, DayOfWeek.Monday))
                {
                    DebugString = DebugString + "Mo,";
                }
                if (this.BitIsSetForTodayInsideYearField(inStrk.WOLTime.Year - 1900, DayOfWeek.Tuesday))
				{
					DebugString = DebugString + "Tu,";
                }
                if (this.BitIsSetForTodayInsideYearField(inStrk.WOLTime.Year - 1900, DayOfWeek.Wednesday))
				{
					DebugString = DebugString + "We,";
                }
                if (this.BitIsSetForTodayInsideYearField(inStrk.WOLTime.Year - 1900, DayOfWeek.Thursday))
				{
					DebugString = DebugString + "Th,";
                }
                if (this.BitIsSetForTodayInsideYearField(inStrk.WOLTime.Year - 1900, DayOfWeek.Friday))
				{
					DebugString = DebugString + "Fr,";
                }
                if (this.BitIsSetForTodayInsideYearField(inStrk.WOLTime.Year - 1900, DayOfWeek.Saturday))
				{
					DebugString = DebugString + "Sa,";
                }
                if (this.BitIsSetForTodayInsideYearField(inStrk.WOLTime.Year - 1900, DayOfWeek.Sunday))
				{
					DebugString = DebugString + "Su,";
                }
                DebugString = DebugString.TrimEnd(new char[] { ',' });
				// The main wake and shutdown times print with seconds, while task times print only
				// hours and minutes.
				DebugString = DebugString + "\t" + inStrk.WOLTime.TimeOfDay.ToString() + Environment.NewLine + "\t\t";
            }
            if (inStrk.ShutdownEnabled)
            {
				DebugString = DebugString + "PowerSaver:\t" + inStrk.ShutdownTime.TimeOfDay.ToString() + Environment.NewLine + "\t\t";
            }
            if (inStrk.Task1_WOLEnabled)
            {
				DebugString = DebugString + "Task 1 WOL:\t";
                if (inStrk.Task1_WOLTime.Year == 1907)
                {
                    DebugString = DebugString + "daily";
                }
                else if (inStrk.Task1_WOLTime.Year == 1950)
                {
                    DebugString = DebugString + inStrk.Task1_WOLTime.DayOfWeek.ToString();
                }
                else if (inStrk.Task1_WOLTime.Year == 1960)
                {
                    // Weekday mask from the Millisecond field with Sunday as bit 0, listed here
                    // starting from Monday.
                    if (this.DayBitIsSetForToday(inStrk.Task1_WOLTime.Millisecond, DayOfWeek.Monday))
                    {
                        DebugString = DebugString + "Mo,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task1_WOLTime.Millisecond, DayOfWeek.Tuesday))
                    {
                        DebugString = DebugString + "Tu,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task1_WOLTime.Millisecond, DayOfWeek.Wednesday))
                    {
                        DebugString = DebugString + "We,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task1_WOLTime.Millisecond, DayOfWeek.Thursday))
                    {
                        DebugString = DebugString + "Th,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task1_WOLTime.Millisecond, DayOfWeek.Friday))
                    {
                        DebugString = DebugString + "Fr,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task1_WOLTime.Millisecond, DayOfWeek.Saturday))
                    {
                        DebugString = DebugString + "Sa,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task1_WOLTime.Millisecond, DayOfWeek.Sunday))
                    {
                        DebugString = DebugString + "Su,";
                    }
                    DebugString = DebugString.TrimEnd(new char[] { ',' });
                }
                else
                {
                    DebugString = DebugString + "invalid";
                }
				DebugString = DebugString + "\t" + inStrk.Task1_WOLTime.TimeOfDay.ToString("hh\\:mm") + Environment.NewLine + "\t\t";
            }
            if (inStrk.Task2_WOLEnabled)
            {
				DebugString = DebugString + "Task 2 WOL:\t";
                if (inStrk.Task2_WOLTime.Year == 1907)
                {
                    DebugString = DebugString + "daily";
                }
                else if (inStrk.Task2_WOLTime.Year == 1950)
                {
                    DebugString = DebugString + inStrk.Task2_WOLTime.DayOfWeek.ToString();
                }
                else if (inStrk.Task2_WOLTime.Year == 1960)
                {
                    if (this.DayBitIsSetForToday(inStrk.Task2_WOLTime.Millisecond, DayOfWeek.Monday))
                    {
                        DebugString = DebugString + "Mo,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task2_WOLTime.Millisecond, DayOfWeek.Tuesday))
                    {
                        DebugString = DebugString + "Tu,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task2_WOLTime.Millisecond, DayOfWeek.Wednesday))
                    {
                        DebugString = DebugString + "We,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task2_WOLTime.Millisecond, DayOfWeek.Thursday))
                    {
                        DebugString = DebugString + "Th,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task2_WOLTime.Millisecond, DayOfWeek.Friday))
                    {
                        DebugString = DebugString + "Fr,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task2_WOLTime.Millisecond, DayOfWeek.Saturday))
                    {
                        DebugString = DebugString + "Sa,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task2_WOLTime.Millisecond, DayOfWeek.Sunday))
                    {
                        DebugString = DebugString + "Su,";
                    }
                    DebugString = DebugString.TrimEnd(new char[] { ',' });
                }
                else
                {
                    DebugString = DebugString + "invalid";
                }
				DebugString = DebugString + "\t" + inStrk.Task2_WOLTime.TimeOfDay.ToString("hh\\:mm") + Environment.NewLine + "\t\t";
            }
            if (inStrk.Task3_WOLEnabled)
            {
				DebugString = DebugString + "Task 3 WOL:\t";
                if (inStrk.Task3_WOLTime.Year == 1907)
                {
                    DebugString = DebugString + "daily";
                }
                else if (inStrk.Task3_WOLTime.Year == 1950)
                {
                    DebugString = DebugString + inStrk.Task3_WOLTime.DayOfWeek.ToString();
                }
                else if (inStrk.Task3_WOLTime.Year == 1960)
                {
                    if (this.DayBitIsSetForToday(inStrk.Task3_WOLTime.Millisecond, DayOfWeek.Monday))
                    {
                        DebugString = DebugString + "Mo,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task3_WOLTime.Millisecond, DayOfWeek.Tuesday))
                    {
                        DebugString = DebugString + "Tu,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task3_WOLTime.Millisecond, DayOfWeek.Wednesday))
                    {
                        DebugString = DebugString + "We,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task3_WOLTime.Millisecond, DayOfWeek.Thursday))
                    {
                        DebugString = DebugString + "Th,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task3_WOLTime.Millisecond, DayOfWeek.Friday))
                    {
                        DebugString = DebugString + "Fr,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task3_WOLTime.Millisecond, DayOfWeek.Saturday))
                    {
                        DebugString = DebugString + "Sa,";
                    }
                    if (this.DayBitIsSetForToday(inStrk.Task3_WOLTime.Millisecond, DayOfWeek.Sunday))
                    {
                        DebugString = DebugString + "Su,";
                    }
                    DebugString = DebugString.TrimEnd(new char[] { ',' });
                }
                else
                {
                    DebugString = DebugString + "invalid";
                }
				// Unlike the other entries, the last task line gets no trailing newline and tabs.
				DebugString = DebugString + "\t" + inStrk.Task3_WOLTime.TimeOfDay.ToString("hh\\:mm");
            }
            // Removes the trailing newline and tabs left by the last enabled entry. With nothing
            // enabled the result is an empty string.
            DebugString = DebugString.TrimEnd();
            return DebugString;
        }
        #endregion

        #region Firewall
        /// <summary>
        /// Ensures this executable is listed in the authorized applications of the current Windows
        /// Firewall profile, using the HNetCfg COM API. An existing entry with the same image path
        /// is reported but left as it is, even when disabled. Only a missing entry is added, and it
        /// is added enabled. Any COM failure is caught and printed, so startup continues.
        /// </summary>
        internal void VerifyFirewallIsOpen()
        {
            try
            {   // Get an Instance of the Windows Firewall
                ConsoleTextOut(false, "--------------------------------------");
                ConsoleTextOut(false, "Validating Firewall rules");
                Boolean DoNeedToAdd = true;
                // Resolves the firewall manager COM class by ProgID; null means the class is not
                // registered.
                Type tNetFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwMgr");
                if (tNetFwPolicy2 == null)
                {   // We couldn't access the firewall
                    ConsoleTextOut(false, "Access to the firewall failed");
                }
                else
                {
                    INetFwMgr fwMgr = (INetFwMgr)Activator.CreateInstance(tNetFwPolicy2);
                    // With the firewall off in the current profile, nothing is checked or added.
                    if (fwMgr.LocalPolicy.CurrentProfile.FirewallEnabled)
                    {
                        INetFwAuthorizedApplication thisApplicationForFirewall = (INetFwAuthorizedApplication)Activator.CreateInstance(Type.GetTypeFromProgID("hnetcfg.fwauthorizedapplication"));
                        String AppName = Path.GetFileName(Application.ExecutablePath);
                        // The entry name is the file name cut at its last dot, so "Service.exe"
                        // becomes "Service".
                        thisApplicationForFirewall.Name = AppName.Substring(0, AppName.LastIndexOf('.'));
                        thisApplicationForFirewall.ProcessImageFileName = Application.ExecutablePath;
                        thisApplicationForFirewall.Enabled = true;
                        if (fwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Count > 0)
                        {
                            foreach (INetFwAuthorizedApplication thisAddedApp in fwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications)
                            {
                                // Paths are compared by exact, case-sensitive string equality.
                                if (thisAddedApp.ProcessImageFileName == Application.ExecutablePath)
                                {
                                    if (thisAddedApp.Enabled == true)
                                    {
                                        ConsoleTextOut(false, "Firewall rule found: active (access granted)");
                                    }
                                    else
                                    {
                                        ConsoleTextOut(false, "Firewall rule found: inactive (access blocked)");
                                    }
                                    // Any matching entry, enabled or not, prevents adding a new
                                    // one.
                                    DoNeedToAdd = false;
                                }
                            }
                        }

                        if (DoNeedToAdd)
                        {
                            ConsoleTextOut(false, "Adjusting firewall...");
                            fwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(thisApplicationForFirewall);
                            ConsoleTextOut(false, "Firewall rule created (access granted)");
                        }
                    }
                    else
                    {
                        ConsoleTextOut(false, "Firewall is disabled.");
                    }
                }
                ConsoleTextOut(false, "--------------------------------------" + Environment.NewLine + Environment.NewLine);
            }
            catch (Exception ex)
            {
                ConsoleTextOut(false, "Unable to prepare firewall" + Environment.NewLine + "\t" + ex.ToString());
            }
        }
        #endregion

        #region START
        /// <summary>
        /// Starts everything in this order: ShutdownEvent, the event log, the firewall rule, the
        /// gate callbacks and init, the options and gate connection, and then, if licensed, the
        /// native servers and the validation thread. After that come the update web and FTP servers
        /// and finally the power-saver thread. The callbacks are assigned before init, so events
        /// raised during init already reach them. Without a license only the native servers and the
        /// validation thread are skipped.
        /// </summary>
        internal void StartWrapper()
        {
            ShutdownEvent = new ManualResetEvent(false);
            try
            {
                // Creating an event source needs rights the process may lack. Any failure leaves
                // myEventLog null and is only printed.
                if (!EventLog.SourceExists("RENLETIAmasterService"))
                {
                    EventLog.CreateEventSource("RENLETIAmasterService", "RENLETIAmaster");
                }
                this.myEventLog = new EventLog();
                myEventLog.Source = "RENLETIAmasterService";
            }
            catch (Exception eCatch)
            {
                this.myEventLog = null;
                ConsoleTextOut(eCatch.ToString());
            }
            VerifyFirewallIsOpen();
            CurrentGateClient.ConnectionCallback = new GateConnectionDelegate(this.OnConnectionChange);
            CurrentGateClient.UpdatePackageCallback = new GatePackageDelegate(this.OnPackageUpdate);
            CurrentGateClient.init();
            SharedFunctions.RegisterNeededNamespaces(CurrentGateClient);
            Options theOptions = new Options();
            theOptions.Authenticate(SharedFunctions.CryptString(Convert.ToString(System.DateTime.Now.Ticks + 20000000),
                        "OPTIONS_AUTH_KEY_PLACEHOLDER"));
            theOptions.LoadOptions();

            String ConnectTag = SharedFunctions.ConnectToTheGate(theOptions.MasterSignature);
            // UpdateSendIP is copied to the shared singleton only when it is configured; otherwise
            // the singleton keeps its existing value.
            if (String.IsNullOrEmpty(theOptions.UpdateSendIP) == false)
            {
                HDMComDll.GetInstance(false).UpdateSendIP = theOptions.UpdateSendIP;
            }
            ConsoleTextOut("Initialising RENLETIA.remote Proxy connection: " +
                           Environment.NewLine + "\t   " +
                           ConnectTag.Trim(new Char[] { ';' }).Replace(";", Environment.NewLine + "\t   ")
                           );

            if (!string.IsNullOrWhiteSpace(theOptions.GetLicense()))
            {   //Here begins the fun
                // A native init returns 0 on success and an error code otherwise. Win32Exception
                // turns that code into a readable message.
                UInt32 LoadState = HDMComDll.HDMMulticastServerInit(HDMComDll.GetInstance(true).ClientMCB);
                DLLHasBeenLoaded = (LoadState == 0);
                if (LoadState != 0)
                {
                    Win32Exception ex = new Win32Exception((Int32)LoadState);
                    if (ConsoleMode)
                    {
                        this.ConsoleTextOut("An Error occurred while loading HDMCom.DLL" + Environment.NewLine + "\t Error code: " + LoadState.ToString() + " - " + ex.Message);
                    }
                    else
                    {
                        this.WriteErrorToLog("An Error occurred while loading HDMCom.DLL. (Error code: " + LoadState.ToString() + ")" + Environment.NewLine + ex.Message, EventLogEntryType.Error);
                    }
                }
                // The callback delegate lives on the singleton rather than in a local, so it stays
                // reachable while native code holds the function pointer.
                UInt32 LoadState9 = HDMComDll.HDM9MulticastServerInit(Marshal.GetFunctionPointerForDelegate(HDMComDll.GetInstance(true).HDG9ClientMCB));
                DLL9HasBeenLoaded = (LoadState9 == 0);
                if (LoadState9 != 0)
                {
                    Win32Exception ex = new Win32Exception((Int32)LoadState9);
                    if (ConsoleMode)
                    {
                        this.ConsoleTextOut("An Error occurred while loading HDM11Com.DLL" + Environment.NewLine + "\t Error code: " + LoadState9.ToString() + " - " + ex.Message);
                    }
                    else
                    {
                        this.WriteErrorToLog("An Error occurred while loading HDM11Com.DLL. (Error code: " + LoadState9.ToString() + ")" + Environment.NewLine + ex.Message, EventLogEntryType.Error);
                    }
                }
                // Started only when licensed, so an unlicensed service never runs the daily
                // validation.
                ValidationThread = new Thread(this.ValidateLicensingWorkerThread);
                ValidationThread.Name = "ValidationThread";
                ValidationThread.Start();
            }
            else
            {
                if (ConsoleMode)
                {
                    this.ConsoleTextOut("The RENLETIA central service needs to be licensed!");
                }
                else
                {
                    this.WriteErrorToLog("The RENLETIA central service needs to be licensed!", EventLogEntryType.Warning);
                }
            }
            // The update root directory is created before the web server is pointed at it.
            if (Directory.Exists(Path.Combine(Application.StartupPath, "Update\\RENLETIA\\")) == false)
            {
                Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Update\\RENLETIA\\"));
            }
            // The servers are created only if the singleton has none yet, so a running instance is
            // reused.
            if (HDMComDll.GetInstance(false).theiUpdWebServer == null)
            {
                try
                {
                    HDMComDll.GetInstance(false).theiUpdWebServer = new iUpdWebSrv.iUpdWebServer();
                    HDMComDll.GetInstance(false).theiUpdWebServer.RootDir = Path.Combine(Application.StartupPath, "Update\\RENLETIA\\");
                    // The client update web server listens on fixed port 25651.
                    HDMComDll.GetInstance(false).theiUpdWebServer.Port = 25651;
                    ConsoleTextOut("Starting client update webserver");
                    HDMComDll.GetInstance(false).theiUpdWebServer.Start();
                    ConsoleTextOut("Client update webserver started");
                }
                catch (Exception ex)
                {
                    ConsoleTextOut("An Error occurred while starting client update webserver." +
                        Environment.NewLine + "\t Error: " + ex.Message);
                }
            }
            if (HDMComDll.GetInstance(false).theUpdFTPServer == null)
            {
                ConsoleTextOut("Initialising update FTP server");
                // The FTP server binds all local addresses on port 25649. Unlike the web server, a
                // failure here is not caught locally and propagates to the caller.
                HDMComDll.GetInstance(false).theUpdFTPServer = new SharpFtpServer.FtpServer(System.Net.IPAddress.Any, 25649);
                ConsoleTextOut("Starting update FTP server");
                HDMComDll.GetInstance(false).theUpdFTPServer.Start();
                ConsoleTextOut("Update FTP server started");
            }
            // Always started, licensed or not.
            PowerSaverThread = new Thread(WorkThroughPowerSaving);
            PowerSaverThread.Name = "PowerSaverThread";
            PowerSaverThread.Start();


        }
        /// <summary>
        /// Default output starts a new line and shows a timestamp.
        /// </summary>
        internal void ConsoleTextOut(String inString)
        {
            ConsoleTextOut(true, true, inString);
        }
        /// <summary>
        /// Always starts a new line; inShowTime only controls the timestamp.
        /// </summary>
        internal void ConsoleTextOut(Boolean inShowTime, String inString)
        {
            ConsoleTextOut(true, inShowTime, inString);
        }
        /// <summary>
        /// All console output goes through here and is dropped outside ConsoleMode. For example,
        /// (false, false, ".") appends a dot to the current line.
        /// </summary>
        internal void ConsoleTextOut(Boolean inPrependedNewLine, Boolean inShowTime, String inString)
        {
            if (this.ConsoleMode == true)
            {
                String ConsolenText = "";
                if (inPrependedNewLine)
                {
                    ConsolenText = Environment.NewLine;
                } 
                if (inShowTime)
                {
                    ConsolenText = ConsolenText + "[" + System.DateTime.Now.ToLongTimeString() + "] ";
                }
                ConsolenText = ConsolenText + inString;
                Console.Write(ConsolenText);
            }
        }
        #endregion
        #region STOP
        /// <summary>
        /// Stops the service. It signals ShutdownEvent and sets the shutdown flag so both worker
        /// threads leave within about 200 ms, closes the gate connection, frees the first native
        /// server, then stops the update web and FTP servers. Each stage except the native unload
        /// has its own catch, so a failure there does not skip later stages. Threads are not
        /// joined, so the method returns without waiting for them.
        /// </summary>
        internal void EndWrapper()
        {
            try
            {
                ShutdownEvent.Set();
                // The worker loops poll this flag, not ShutdownEvent.
                ServiceIsShuttingDown = true;
                try
                {
                    CurrentGateClient.disconnect();
                    CurrentGateClient.flush();
                }
                catch (Exception ex)
                {
                    ConsoleTextOut("An Error occurred while closing gate connection" + Environment.NewLine + "\t Error: " + ex.Message);
                }
                    // A nonzero return is treated as a Win32 error code.
                    Int32 UnloadState = (Int32)HDMComDll.HDMMulticastServerFree();
                if (UnloadState != 0)
                {
                    // Error code 0x120 is not reported when the library never loaded. Any other
                    // nonzero code, or any code after a successful load, is reported.
                    if (DLLHasBeenLoaded || UnloadState != 0x120)
                    {
                        Win32Exception ex = new Win32Exception(UnloadState);
                        if (ConsoleMode)
                        {
                            this.ConsoleTextOut("An Error occurred while unloading HDMCom.DLL" + Environment.NewLine + "\t Error code: " + UnloadState.ToString() + " - " + ex.Message);
                        }
                        else
                        {
                            this.WriteErrorToLog("An Error occurred while unloading HDMCom.DLL. (Error code: " + UnloadState.ToString() + ")" + Environment.NewLine + ex.Message, EventLogEntryType.Error);
                        }
                    }
                }
                try
                {
                    if (HDMComDll.GetInstance(false).theiUpdWebServer != null)
                    {
                        // A web server that exists but is not running is left in place and not
                        // cleared.
                        if (HDMComDll.GetInstance(false).theiUpdWebServer.IsRunning())
                        {
                            ConsoleTextOut("Stopping Client update webserver");
                            HDMComDll.GetInstance(false).theiUpdWebServer.Stop();
                            HDMComDll.GetInstance(false).theiUpdWebServer = null;
                            ConsoleTextOut("Client update webserver stopped");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ConsoleTextOut("An Error occurred while stopping client update webserver." +
                        Environment.NewLine + "\t Error: " + ex.Message);
                }
                try
                {
                    if (HDMComDll.GetInstance(false).theUpdFTPServer != null)
                    {
                        ConsoleTextOut("Stopping update FTP server");
                        HDMComDll.GetInstance(false).theUpdFTPServer.Stop();
                        // Cleared so that a later StartWrapper creates a new FTP server.
                        HDMComDll.GetInstance(false).theUpdFTPServer = null;
                        ConsoleTextOut("Update FTP server stopped");
                    }
                }
                catch (Exception ex)
                {
                    ConsoleTextOut("An Error occurred while stopping update FTP server." +
                        Environment.NewLine + "\t Error: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                ConsoleTextOut(ex.ToString());
            }
        }
        #endregion

    }
}

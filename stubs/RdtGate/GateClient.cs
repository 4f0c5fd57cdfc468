// Stand-in for RdtGateLib and RdtGate, the maker's client of the RENLETIA.remote proxy, which can't be had.
// It speaks text lines over TCP to the host:port of the connect tag's Proxy= part:
//   from the proxy: "PKG <namespace> <name> <version> <timestamp ticks> <local 0|1> <data base64>",
//                   a blank line ends a batch;
//   to the proxy:   "MASTER <signature>" once connected, "ACTION <namespace> <name> <action>",
//                   and the PKG lines of the packages set here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using RdtGate;

namespace RdtGate
{
    public enum RdtGateConnectionState
    {
        closed,
        connecting,
        connected,
        connfailed,
        disconnected,
        lost
    }

    public delegate void GateConnectionDelegate(RdtGateConnectionState state);
    public delegate void GatePackageDelegate(List<RdtGateLib.GatePackage> updatedPackages);
}

namespace RdtGateLib
{
    public class GatePackage
    {
        public String Namespace;
        public String Name;
        public Int32 Version;
        public Int64 TimeStamp;
        public Boolean isLocal;
        public Byte[] Data;
    }

    public class GateClient
    {
        #region Variablen
        public GateConnectionDelegate ConnectionCallback;
        public GatePackageDelegate UpdatePackageCallback;
        public Boolean duringInit;

        private HashSet<String> RegisteredNamespaces = new HashSet<String>();
        private Dictionary<String, GatePackage> Packages = new Dictionary<String, GatePackage>();
        private ManualResetEvent DisconnectEvent = new ManualResetEvent(false);
        private TcpClient Connection;
        private StreamWriter ProxyWriter;
        #endregion

        public void init()
        {
            duringInit = true;
        }

        public void registerNamespace(String inNamespace)
        {
            RegisteredNamespaces.Add(inNamespace);
        }

        public void connect(String inConnectTag)
        {
            Match theTag = Regex.Match(inConnectTag, "Proxy=(.*):(\\d+);Master=(.*?);");
            ManualResetEvent theDisconnectEvent = new ManualResetEvent(false);
            DisconnectEvent = theDisconnectEvent;
            Thread ConnectionThread = new Thread(() => RunConnection(theTag.Groups[1].Value, Int32.Parse(theTag.Groups[2].Value), theTag.Groups[3].Value, theDisconnectEvent));
            ConnectionThread.IsBackground = true;
            ConnectionThread.Start();
        }

        public void disconnect()
        {
            DisconnectEvent.Set();
            lock (this)
            {
                if (Connection != null)
                {
                    Connection.Close();
                }
                Connection = null;
                ProxyWriter = null;
            }
            ConnectionCallback(RdtGateConnectionState.closed);
        }

        public void flush()
        {
            lock (Packages)
            {
                Packages.Clear();
            }
        }

        public GatePackage getPackage(String inNamespace, String inName)
        {
            GatePackage pack;
            lock (Packages)
            {
                Packages.TryGetValue(inNamespace + " " + inName, out pack);
            }
            return pack;
        }

        public void setPackage(String inNamespace, String inName, Byte[] inData)
        {
            GatePackage pack = new GatePackage();
            pack.Namespace = inNamespace;
            pack.Name = inName;
            pack.Version = 1;
            pack.TimeStamp = DateTime.Now.Ticks;
            pack.isLocal = true;
            pack.Data = inData;
            lock (Packages)
            {
                Packages[inNamespace + " " + inName] = pack;
            }
            WriteToProxy("PKG " + inNamespace + " " + inName + " 1 " + pack.TimeStamp.ToString() + " 1 " + Convert.ToBase64String(inData));
        }

        public void sendAction(String inAction, GatePackage inPackage)
        {
            WriteToProxy("ACTION " + inPackage.Namespace + " " + inPackage.Name + " " + inAction);
        }

        private void WriteToProxy(String inLine)
        {
            lock (this)
            {
                try
                {
                    if (ProxyWriter != null)
                    {
                        ProxyWriter.WriteLine(inLine);
                    }
                }
                catch (IOException)
                {   // the connection is going: the line is lost with it
                }
            }
        }

        private void RunConnection(String inHost, Int32 inPort, String inMasterSignature, ManualResetEvent inDisconnectEvent)
        {
            Boolean HasFailed = false;
            while (!inDisconnectEvent.WaitOne(0))
            {
                ConnectionCallback(RdtGateConnectionState.connecting);
                TcpClient theConnection = new TcpClient();
                try
                {
                    theConnection.Connect(inHost, inPort);
                }
                catch (SocketException)
                {   // report the first failure, then keep trying
                    if (!HasFailed)
                    {
                        ConnectionCallback(RdtGateConnectionState.connfailed);
                    }
                    HasFailed = true;
                    inDisconnectEvent.WaitOne(2000);
                    continue;
                }
                HasFailed = false;
                lock (this)
                {
                    Connection = theConnection;
                    ProxyWriter = new StreamWriter(theConnection.GetStream());
                    ProxyWriter.AutoFlush = true;
                }
                ConnectionCallback(RdtGateConnectionState.connected);
                WriteToProxy("MASTER " + inMasterSignature);

                RdtGateConnectionState EndState = RdtGateConnectionState.disconnected;
                try
                {
                    ReadPackages(new StreamReader(theConnection.GetStream()));
                }
                catch (Exception)
                {
                    EndState = RdtGateConnectionState.lost;
                }
                theConnection.Close();
                if (inDisconnectEvent.WaitOne(0))
                {
                    return;
                }
                ConnectionCallback(EndState);
                if (EndState == RdtGateConnectionState.disconnected)
                {   // a new connect() starts again
                    return;
                }
            }
        }

        private void ReadPackages(StreamReader inReader)
        {
            List<GatePackage> Batch = new List<GatePackage>();
            String Line;
            while ((Line = inReader.ReadLine()) != null)
            {
                String[] Fields = Line.Split(' ');
                if (Line.Length == 0)
                {
                    UpdatePackageCallback(Batch);
                    duringInit = false;
                    Batch = new List<GatePackage>();
                }
                else if (Fields[0] == "PKG" && RegisteredNamespaces.Contains(Fields[1]))
                {
                    GatePackage pack = new GatePackage();
                    pack.Namespace = Fields[1];
                    pack.Name = Fields[2];
                    pack.Version = Int32.Parse(Fields[3]);
                    pack.TimeStamp = Int64.Parse(Fields[4]);
                    pack.isLocal = Fields[5] == "1";
                    pack.Data = Convert.FromBase64String(Fields[6]);
                    lock (Packages)
                    {
                        Packages[pack.Namespace + " " + pack.Name] = pack;
                    }
                    Batch.Add(pack);
                }
            }
        }
    }
}

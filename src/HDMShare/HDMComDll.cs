/*
 * Holds the process-wide singleton that owns the gate client and the two update servers, and
 * declares the native multicast entry points of HDMCom.DLL and HDM11Com.DLL. The multicast
 * callback receives a client's raw data block, copies it into managed memory and decodes it as
 * tClientDataDefault. It then stores the block on the gate under the RENLETIA namespace, named by
 * the URL-encoded client name. The static helpers pin a byte array and let Marshal read or write a
 * structure's layout over it, so a structure's byte image is exactly Marshal.SizeOf bytes long.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;
using RdtGateLib;

namespace HDMShare
{
    // Called by HDMCom.DLL and HDM11Com.DLL with a client's data block
    public delegate void ClientMCBDelegate(IntPtr inClientData, Int32 inDataLength);

    public class HDMComDll
    {
        #region Variablen
        /// <summary>
        /// Created at most once, under the type lock in GetInstance, and null until some caller
        /// asks with inCreateIfMissing true.
        /// </summary>
        private static HDMComDll theInstance = null;

        public GateClient theGateClient = new GateClient();
        public String UpdateSendIP;
        public iUpdWebSrv.iUpdWebServer theiUpdWebServer;
        public SharpFtpServer.FtpServer theUpdFTPServer;
        public ClientMCBDelegate ClientMCB;
        public ClientMCBDelegate HDG9ClientMCB;
        #endregion

        private HDMComDll()
        {
            // Both delegates lead to the same handler, OnClientData, and as fields of the
            // singleton they stay reachable as long as the singleton does.
            ClientMCB = new ClientMCBDelegate(OnClientData);
            HDG9ClientMCB = new ClientMCBDelegate(OnClientData);
        }

        /// <summary>
        /// With inCreateIfMissing false this returns null while no instance exists, so callers that
        /// only look (as the tests do) never create one.
        /// </summary>
        public static HDMComDll GetInstance(Boolean inCreateIfMissing)
        {
            lock (typeof(HDMComDll))
            {
                if (theInstance == null && inCreateIfMissing)
                {
                    theInstance = new HDMComDll();
                }
                return theInstance;
            }
        }

        #region HDMCom.DLL
        [DllImport("HDMCom.DLL")]
        public static extern UInt32 HDMMulticastServerInit(ClientMCBDelegate inClientMCB);
        [DllImport("HDMCom.DLL")]
        public static extern UInt32 HDMMulticastServerFree();

        // A client's data block goes to the gate as that client's local package
        private void OnClientData(IntPtr inClientData, Int32 inDataLength)
        {
            Byte[] ClientData = new Byte[inDataLength];
            Marshal.Copy(inClientData, ClientData, 0, inDataLength);
            // Decoding goes through ByteArrayToStructure, so a block longer than
            // tClientDataDefault is cut to the structure's size.
            tClientDataDefault strk = SharedFunctions.ConvertClientDataToClientDataDefault(ClientData);
            String Clientname = SharedFunctions.GetClientName(strk);
            // The name is URL-encoded before it becomes the package name. A client named "PC 01",
            // for example, is stored as "PC+01".
            theGateClient.setPackage("RENLETIA", HttpUtility.UrlEncode(Clientname), ClientData);
        }
        #endregion

        #region HDM11Com.DLL
        [DllImport("HDM11Com.DLL")]
        public static extern UInt32 HDM9MulticastServerInit(IntPtr inHDG9ClientMCB);
        #endregion

        #region Structures
        public static Byte[] StructureToByteArray(Object inStructure)
        {
            Byte[] StructureBytes = new Byte[Marshal.SizeOf(inStructure)];
            GCHandle PinnedBytes = GCHandle.Alloc(StructureBytes, GCHandleType.Pinned);
            try
            {
                // fDeleteOld is false because the target is a freshly zeroed array with no old
                // structure inside it to free.
                Marshal.StructureToPtr(inStructure, PinnedBytes.AddrOfPinnedObject(), false);
            }
            finally
            {
                // Freeing in finally unpins the array even when marshalling throws.
                PinnedBytes.Free();
            }
            return StructureBytes;
        }

        // Bytes missing at the end of a shorter block read as 0
        public static Object ByteArrayToStructure(Byte[] inBytes, Type inStructureType)
        {
            Byte[] StructureBytes = new Byte[Marshal.SizeOf(inStructureType)];
            // Only the smaller of the two lengths is copied, so extra bytes at the end of a longer
            // input are ignored.
            Array.Copy(inBytes, StructureBytes, Math.Min(inBytes.Length, StructureBytes.Length));
            GCHandle PinnedBytes = GCHandle.Alloc(StructureBytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(PinnedBytes.AddrOfPinnedObject(), inStructureType);
            }
            finally
            {
                PinnedBytes.Free();
            }
        }

        public static GateDataPackage ByteArrayToGateDataPackage(Byte[] inBytes)
        {
            GateDataPackage gdpack = new GateDataPackage();
            gdpack.Header = (tGateDataHeader)ByteArrayToStructure(inBytes, typeof(tGateDataHeader));
            // inBytes must hold at least the header; a shorter input makes the Data length
            // negative, and the array allocation then throws.
            Int32 HeaderSize = Marshal.SizeOf(typeof(tGateDataHeader));
            gdpack.Data = new Byte[inBytes.Length - HeaderSize];
            // Everything after the header is Data. In the tests, the eight bytes { 50, 7, 0, 0, 0,
            // 1, 2, 3 } give Kind 50, ReturnCode 7 and Data { 1, 2, 3 }.
            Array.Copy(inBytes, HeaderSize, gdpack.Data, 0, gdpack.Data.Length);
            return gdpack;
        }
        #endregion
    }
}

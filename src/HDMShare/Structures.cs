/*
 * These are byte-exact layouts for data blocks that native clients exchange, plus a helper that
 * names package kinds for display. Pack = 1 removes padding, so field order and types must match
 * the sender. GateDataPackage pairs a decoded header with the bytes that follow it.
 */
using System;
using System.Runtime.InteropServices;

namespace HDMShare
{
    // A client's data block, as the clients' native code sends it
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct tClientDataDefault
    {
        /// <summary>
        /// The marshaled size is 4 + 1 + 4 + 64 + 32, which is 105 bytes.
        /// </summary>
        public Int32 Version;
        public Byte Online;
        public Int32 NameLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public Byte[] Name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] PWD;
    }

    // A client's power-saver schedule; each time is kept as an OLE automation date, as the clients send it
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct tPowerSaverStrk
    {
        /// <summary>
        /// By default the marshaler maps Boolean to a 4-byte BOOL. The 8 flags and 5 doubles
        /// therefore take 72 bytes.
        /// </summary>
        public Boolean ShutdownEnabled;
        public Double ShutdownTimeOADate;
        public Boolean WOLEnabled;
        public Double WOLTimeOADate;
        public Boolean Task1_ShutdownEnabled;
        public Boolean Task1_WOLEnabled;
        public Double Task1_WOLTimeOADate;
        public Boolean Task2_ShutdownEnabled;
        public Boolean Task2_WOLEnabled;
        public Double Task2_WOLTimeOADate;
        public Boolean Task3_ShutdownEnabled;
        public Boolean Task3_WOLEnabled;
        public Double Task3_WOLTimeOADate;

        /// <summary>
        /// FromOADate reads the fraction as the time of day, so 0.75 gives 18:00. It throws
        /// ArgumentException for values outside its range.
        /// </summary>
        public DateTime ShutdownTime { get { return DateTime.FromOADate(ShutdownTimeOADate); } }
        public DateTime WOLTime { get { return DateTime.FromOADate(WOLTimeOADate); } }
        public DateTime Task1_WOLTime { get { return DateTime.FromOADate(Task1_WOLTimeOADate); } }
        public DateTime Task2_WOLTime { get { return DateTime.FromOADate(Task2_WOLTimeOADate); } }
        public DateTime Task3_WOLTime { get { return DateTime.FromOADate(Task3_WOLTimeOADate); } }
    }

    /// <summary>
    /// This header is 5 bytes: a 1-byte Kind and then a 4-byte ReturnCode, with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct tGateDataHeader
    {
        public Byte Kind;
        public Int32 ReturnCode;
    }

    // An extended-data package: the header, then the data
    public class GateDataPackage
    {
        public tGateDataHeader Header;
        public Byte[] Data;
    }

    public static class PackageKind
    {
        public static String GetPackageKindString(Byte inPackageKind)
        {
            switch (inPackageKind)
            {
                case 50:
                    return "POWERSAVERDATA";
                case 51:
                    return "WAKEONLAN";
                case 53:
                    return "SHUTDOWN";
                default:
                    // Unknown kinds come back as their decimal value, so 52 gives "52".
                    return inPackageKind.ToString();
            }
        }
    }
}

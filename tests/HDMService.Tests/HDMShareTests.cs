/*
 * Tests of the HDMShare helpers. They cover Options authentication and licence reading against the
 * Options.ini beside the test assembly, and the byte-array round trips of HDMComDll. Token builds
 * the same kind of encrypted tick count that ConnectToTheGate passes to Options.Authenticate, with
 * whatever expiry time the test needs.
 */
using System;
using System.IO;
using HDMShare;
using Xunit;

namespace HDMService.Tests
{
    public class HDMShareTests
    {
        private static String Token(Int64 inTicks)
        {
            return SharedFunctions.CryptString(Convert.ToString(inTicks), "OPTIONS_AUTH_KEY_PLACEHOLDER");
        }

        [Fact]
        public void OptionsLoadOnlyWithATokenThatHasNotExpired()
        {
            Options theOptions = new Options();
            // One tick in the past has already expired, so LoadOptions leaves Proxy null.
            theOptions.Authenticate(Token(DateTime.Now.Ticks - 1));
            theOptions.LoadOptions();
            Assert.Null(theOptions.Proxy);

            // A string that is not a token is refused the same way, without an exception reaching
            // the test.
            theOptions.Authenticate("not a token");
            theOptions.LoadOptions();
            Assert.Null(theOptions.Proxy);

            // Two seconds ahead, as ConnectToTheGate builds it, is accepted, and Proxy is then
            // read from Options.ini.
            theOptions.Authenticate(Token(DateTime.Now.Ticks + 20000000));
            theOptions.LoadOptions();
            Assert.Equal("127.0.0.1:25650", theOptions.Proxy);
        }

        [Fact]
        public void LicenceIsRefusedWhenMissingGarbledOrUnauthenticated()
        {
            String OptionsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Options.ini");
            // The shipped file is saved here and written back in finally, because the test
            // rewrites it in place.
            String ShippedOptions = File.ReadAllText(OptionsFile);
            try
            {
                Options theOptions = new Options();
                theOptions.Authenticate(Token(DateTime.Now.Ticks + 20000000));
                theOptions.LoadOptions();
                // The shipped Options.ini has an empty License= entry, so a valid token still
                // gives an empty licence.
                Assert.Equal("", theOptions.GetLicense());

                // A value that decrypts under the key but holds no licence, and next a value that
                // is not even Base64, must both still give an empty licence.
                File.WriteAllText(OptionsFile, ShippedOptions.Replace("License=", "License=" + SharedFunctions.CryptString("garbled", "OPTIONS_AUTH_KEY_PLACEHOLDER")));
                theOptions.LoadOptions();
                Assert.Equal("", theOptions.GetLicense());
                File.WriteAllText(OptionsFile, ShippedOptions.Replace("License=", "License=%%%"));
                theOptions.LoadOptions();
                Assert.Equal("", theOptions.GetLicense());

                // A fresh Options that was never authenticated gives no licence either.
                theOptions = new Options();
                theOptions.LoadOptions();
                Assert.Equal("", theOptions.GetLicense());
            }
            finally
            {
                File.WriteAllText(OptionsFile, ShippedOptions);
            }
        }

        [Fact]
        public void StructuresSurviveTheirByteArrays()
        {
            tClientDataDefault client = new tClientDataDefault();
            client.Version = 9001000;
            client.Online = 1;
            client.NameLen = 4;
            client.Name = new Byte[64];
            client.PWD = new Byte[32];
            client.Name[0] = (Byte)'P';
            // Setting the last PWD byte checks that the far end of the array survives the round
            // trip.
            client.PWD[31] = 0xAB;
            tClientDataDefault clientBack = SharedFunctions.ConvertClientDataToClientDataDefault(HDMComDll.StructureToByteArray(client));
            Assert.Equal(9001000, clientBack.Version);
            Assert.Equal(1, clientBack.Online);
            Assert.Equal(4, clientBack.NameLen);
            Assert.Equal(client.Name, clientBack.Name);
            Assert.Equal(client.PWD, clientBack.PWD);

            tPowerSaverStrk strPS = new tPowerSaverStrk();
            strPS.Task3_WOLEnabled = true;
            // The 0x7F milliseconds must survive the double OADate and come back intact through
            // Task3_WOLTime.
            strPS.Task3_WOLTimeOADate = new DateTime(1960, 1, 1, 6, 30, 0, 0x7F).ToOADate();
            tPowerSaverStrk strPSBack = (tPowerSaverStrk)HDMComDll.ByteArrayToStructure(HDMComDll.StructureToByteArray(strPS), typeof(tPowerSaverStrk));
            Assert.True(strPSBack.Task3_WOLEnabled);
            // A flag that was never set must read back false.
            Assert.False(strPSBack.Task3_ShutdownEnabled);
            Assert.Equal(new DateTime(1960, 1, 1, 6, 30, 0, 0x7F), strPSBack.Task3_WOLTime);
        }

        [Fact]
        public void GateDataPackageSplitsHeaderAndData()
        {
            // Here the header takes the first five bytes, so the remaining three are Data.
            GateDataPackage gdpack = HDMComDll.ByteArrayToGateDataPackage(new Byte[] { 50, 7, 0, 0, 0, 1, 2, 3 });
            Assert.Equal(50, gdpack.Header.Kind);
            Assert.Equal(7, gdpack.Header.ReturnCode);
            Assert.Equal(new Byte[] { 1, 2, 3 }, gdpack.Data);
        }
    }
}

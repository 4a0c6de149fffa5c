/*
 * Tests of AuthManager's static licence store. Each test runs against its own temporary folder:
 * the constructor points authFileSubFolder at a unique folder and reloads, and Dispose restores
 * the old folder and deletes the temporary one. The Import helper creates a licence with a serial
 * built by TestSerial and asserts that the import succeeds. The tests cover creating and importing
 * licences, reloading from files, the device and trial rules of CheckAuth, trial expiry, changing
 * a serial, and the look-ups.
 */
using System;
using System.IO;
using Xunit;

namespace MelviRix.SerialNo.Tests
{
    // AuthManager keeps its licences in static fields: all of its tests stay in this one class
    public class AuthManagerTests : IDisposable
    {
        /// <summary>
        /// Captured before the constructor replaces it, so Dispose can put back the folder that
        /// other code expects.
        /// </summary>
        private readonly string oldSubFolder = AuthManager.authFileSubFolder;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public AuthManagerTests()
        {
            AuthManager.authFileSubFolder = folder;
            // Reloading from the new empty folder gives each test a store holding only its own
            // imports; LookUpsFindTheLicences counts on exactly three.
            AuthManager.LoadAuthFile();
        }

        public void Dispose()
        {
            AuthManager.authFileSubFolder = oldSubFolder;
            // Recursive, because imports leave .lic files in the folder.
            Directory.Delete(folder, true);
        }

        private static Auth Import(string deviceSerialNo, int functionCode)
        {
            Auth auth = AuthManager.CreateAuth(deviceSerialNo, TestSerial.Make(functionCode, "345678"));
            Assert.True(AuthManager.ImportAuth(auth));
            return auth;
        }

        [Fact]
        public void CreateAuthTakesTheSerialAndRefusesAnInvalidOne()
        {
            string serialNo = TestSerial.Make(13, "345678");
            Auth auth = AuthManager.CreateAuth("DEV0345678", serialNo);

            Assert.Equal(serialNo, auth.SerialNo);
            Assert.Equal(13, auth.FunctionCode);
            // A serial with a hand-written key of 1 is expected to fail the check, so CreateAuth
            // gives null instead of an Auth.
            Assert.Null(AuthManager.CreateAuth("DEV0345678", "901-0013-345678-1"));
        }

        [Fact]
        public void ImportedLicenceIsLoadedAgainAndOnlyValidFilesAreKept()
        {
            Import("DEV0345678", 4);
            // A successful import writes exactly one licence file into the folder.
            Assert.Single(Directory.GetFiles(folder, "*.lic"));
            Assert.False(AuthManager.ImportAuth(null));
            Assert.False(AuthManager.ImportAuth(new Auth("DEV0345678", "901-0004-345678-1")));
            // A file that is not a licence, and a properly saved licence whose serial fails the
            // check, are both dropped on reload, so GetAuthNum below stays at 1.
            File.WriteAllText(Path.Combine(folder, "broken.lic"), "not a licence");
            new Auth("DEV0345678", "901-0004-345678-1").Save(Path.Combine(folder, "invalid.lic"));

            AuthManager.LoadAuthFile();
            AuthManager.SetCurrentDevice("DEV0345678");

            Assert.Equal(1, AuthManager.GetAuthNum());
            Assert.True(AuthManager.CheckAuth(AuthFunctionCode.REPORT));
        }

        [Fact]
        public void CheckAuthHonoursTheDeviceTheCanRuleAndTrials()
        {
            Import("DEV0345678", 5);
            Import("TRIAL", 8);
            // The current device holds no licence of its own, so REPORT from the DEV0345678
            // licence fails, while STABLE comes from the TRIAL licence, which applies to any
            // device.
            AuthManager.SetCurrentDevice("OTHER00001");

            Assert.False(AuthManager.CheckAuth(AuthFunctionCode.REPORT));
            Assert.True(AuthManager.CheckAuth(AuthFunctionCode.CAN));
            Assert.True(AuthManager.CheckAuth(AuthFunctionCode.STABLE));
            // The two-argument overload checks the named device instead of the current one.
            Assert.True(AuthManager.CheckAuth("DEV0345678", AuthFunctionCode.REPORT));
            Assert.False(AuthManager.CheckAuth("OTHER00001", AuthFunctionCode.REPORT));
            Assert.True(AuthManager.CheckAuth("OTHER00001", AuthFunctionCode.STABLE));
        }

        [Fact]
        public void TrialExpiresAfterThirtyDays()
        {
            Import("TRIAL", 16);
            Auth trial = AuthManager.GetTrialAuth(16);
            Assert.True(trial.IsTrial);

            // Backdating the licence time by 10 days inside a 30-day trial leaves 30 - 10 = 20
            // days.
            trial.AuthDateTime = DateTime.Now.AddDays(-10);
            Assert.False(trial.Expired);
            Assert.Equal(20, trial.DaysToExpire);
            Assert.True(AuthManager.CheckAuth("OTHER00001", AuthFunctionCode.API));

            // At 31 days the trial has expired and no longer grants API to an unlicensed device.
            trial.AuthDateTime = DateTime.Now.AddDays(-31);
            Assert.True(trial.Expired);
            Assert.False(AuthManager.CheckAuth("OTHER00001", AuthFunctionCode.API));
            // No trial was imported with function code 4, so there is nothing to return.
            Assert.Null(AuthManager.GetTrialAuth(4));
        }

        [Fact]
        public void ChangeAuthSavesTheNewSerialToTheLicenceOwnFile()
        {
            Import("DEV0345678", 4);
            AuthManager.LoadAuthFile();
            string serialNo = TestSerial.Make(8, "345678");

            // Refused because the serial is built for the ID code 111111, which is not the one in
            // the device's licence.
            Assert.False(AuthManager.ChangeAuth("DEV0345678", TestSerial.Make(8, "111111")));
            Assert.False(AuthManager.ChangeAuth("DEV0345678", "901-0008-345678-1"));
            // Refused because OTHER00001 has no licence to change.
            Assert.False(AuthManager.ChangeAuth("OTHER00001", serialNo));
            Assert.True(AuthManager.ChangeAuth("DEV0345678", serialNo));

            AuthManager.LoadAuthFile();
            AuthManager.SetCurrentDevice("DEV0345678");
            // Still one file: the new serial overwrote the licence's existing file instead of
            // adding a new one.
            Assert.Single(Directory.GetFiles(folder, "*.lic"));
            Assert.Equal(serialNo, AuthManager.GetCurrentAuth().SerialNo);
            Assert.True(AuthManager.CheckAuth(AuthFunctionCode.STABLE));
            // The new function code 8 replaced code 4, so REPORT is no longer granted.
            Assert.False(AuthManager.CheckAuth(AuthFunctionCode.REPORT));
        }

        [Fact]
        public void LookUpsFindTheLicences()
        {
            Auth report = Import("DEV0345678", 4);
            Import("DEV1345678", 8);
            Import("TRIAL", 4);
            AuthManager.SetCurrentDevice("DEV1345678");

            Assert.Equal("DEV1345678", AuthManager.GetCurrentAuth().DeviceSerialNo);
            Assert.Equal(3, AuthManager.GetAuthNum());
            // The index follows import order, and the store returns the same instance that Import
            // created.
            Assert.Same(report, AuthManager.GetAuthByIndex(0));
            // An index past the end gives null rather than throwing.
            Assert.Null(AuthManager.GetAuthByIndex(3));
            // Both the DEV0345678 licence and the trial carry code 4.
            Assert.Equal(2, AuthManager.GetAuths(AuthFunctionCode.REPORT).Count);
            Assert.True(AuthManager.HasAuth("DEV0345678"));
            // HasAuth does not count the trial entry as a device licence.
            Assert.False(AuthManager.HasAuth("TRIAL"));
            Assert.False(AuthManager.HasAuth("OTHER00001"));
        }
    }
}

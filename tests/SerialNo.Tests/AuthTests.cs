/*
 * Tests of a single Auth: a licence built from a device serial alone, a save and load round trip,
 * and Load refusing bad or missing files. Each test uses its own temporary file, which Dispose
 * deletes.
 */
using System;
using System.IO;
using Xunit;

namespace MelviRix.SerialNo.Tests
{
    public class AuthTests : IDisposable
    {
        private readonly string path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void DeviceOwnLicenceIsValidAndLicensesNothing()
        {
            // With only a device serial, the constructor makes a serial that passes the checker
            // but has function code 0, so none of the four functions is granted.
            Auth auth = new Auth("DEV0345678");

            Assert.True(new SerialNoChecker().CheckSerialNo(auth.SerialNo));
            Assert.Equal("345678", auth.DeviceIDCode);
            Assert.Equal(0, auth.FunctionCode);
            Assert.False(auth.CheckAuth(AuthFunctionCode.CAN | AuthFunctionCode.REPORT | AuthFunctionCode.STABLE | AuthFunctionCode.API));
        }

        [Fact]
        public void SavedLicenceLoadsBackTheSame()
        {
            string serialNo = TestSerial.Make(12, "345678");
            Auth auth = new Auth("DEV0345678", serialNo);
            Assert.True(auth.Save(path));
            // The saved file is expected not to contain the ID code as plain text.
            Assert.DoesNotContain("345678", File.ReadAllText(path));

            Auth loaded = new Auth();
            Assert.True(loaded.Load(path));
            Assert.Equal(serialNo, loaded.SerialNo);
            Assert.Equal("DEV0345678", loaded.DeviceSerialNo);
            Assert.True(loaded.CheckAuth(AuthFunctionCode.STABLE));
        }

        [Fact]
        public void LoadRefusesFilesThatDoNotDecryptOrHoldAnInvalidSerial()
        {
            File.WriteAllText(path, "not a licence");
            Assert.False(new Auth().Load(path));

            // The file is written successfully, but its serial fails the check, so Load refuses
            // it.
            Assert.True(new Auth("DEV0345678", "901-0004-345678-1").Save(path));
            Assert.False(new Auth().Load(path));

            // A missing file makes Load return false instead of throwing.
            Assert.False(new Auth().Load(path + ".missing"));
        }
    }
}

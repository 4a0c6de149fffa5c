namespace MelviRix.SerialNo.Tests
{
    internal static class TestSerial
    {
        // A valid serial number, made at run time by the library itself
        public static string Make(int functionCode, string deviceIDCode)
        {
            SerialNoChecker checker = new SerialNoChecker();
            // The function code is padded to four digits, e.g. 4 becomes "0004".
            return "901-" + functionCode.ToString("D4") + "-" + deviceIDCode + "-" + checker.MakeKeyNo(901, functionCode, deviceIDCode);
        }
    }
}

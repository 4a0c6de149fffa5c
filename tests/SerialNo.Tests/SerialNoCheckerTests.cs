/*
 * Tests that the key from MakeKeyNo is the one CheckSerialNo accepts, in both the string form and
 * the separate-parts form. They also check that a wrong key, another product number, a zero user
 * number, an out-of-range function code and malformed text are refused.
 */
using Xunit;

namespace MelviRix.SerialNo.Tests
{
    public class SerialNoCheckerTests
    {
        private readonly SerialNoChecker checker = new SerialNoChecker();

        [Fact]
        public void MakeKeyNoGivesTheKeyThatCheckSerialNoAccepts()
        {
            int keyNo = checker.MakeKeyNo(901, 4, "AB1234");

            // The text ID AB1234 converts to the user number 11234, and the text overload of
            // MakeKeyNo matches the numeric one given that number.
            Assert.Equal(11234, checker.ConvertUserNo("AB1234"));
            Assert.Equal(checker.MakeKeyNo(901, 4, 11234), keyNo);
            Assert.True(checker.CheckSerialNo("901-0004-AB1234-" + keyNo));
            Assert.True(checker.CheckSerialNo(901, 4, "AB1234", keyNo));
        }

        [Fact]
        public void CheckSerialNoRefusesWrongKeyOtherProductOutOfRangeAndBadText()
        {
            int keyNo = checker.MakeKeyNo(901, 4, 345678);

            Assert.False(checker.CheckSerialNo(901, 4, 345678, keyNo + 1));
            Assert.False(checker.CheckSerialNo(902, 4, 345678, checker.MakeKeyNo(902, 4, 345678)));
            // A user number of 0 gives the key 0, and that combination is still refused.
            Assert.Equal(0, checker.MakeKeyNo(901, 4, 0));
            Assert.False(checker.CheckSerialNo(901, 4, 0, 0));
            // Function code 65536 is out of range and yields the key 0.
            Assert.Equal(0, checker.MakeKeyNo(901, 65536, 345678));
            // Serials with a missing key part, an extra part, or a non-numeric function part are
            // all rejected.
            Assert.False(checker.CheckSerialNo("901-0004-345678"));
            Assert.False(checker.CheckSerialNo("901-0004-345678-" + keyNo + "-1"));
            Assert.False(checker.CheckSerialNo("901-CAN-345678-" + keyNo));
        }
    }
}

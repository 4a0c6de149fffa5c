/*
 * Validates and generates serials of the form product-option-user-key. Parsing turns the user part
 * into a number of up to six digits, and range checks keep all three inputs within bounds. The key
 * is a 64-bit packing of product, option and user, bit-reversed and reduced modulo 36345. A serial
 * is valid only when its product is 901 and its key equals the computed one.
 */
using System;

namespace MelviRix.SerialNo
{
    public class SerialNoChecker
    {
        private const int minProductNo = 900;
        private const int maxProductNo = 999;
        private const int minOptionNo = 0;
        private const int maxOptionNo = 65535;
        private const int minUserNo = 1;
        private const int maxUserNo = 999999;

        public bool CheckSerialNo(string serialNo)
        {
            int productNo, optionNo, userNo, keyNo;
            bool ok = ParseSerialNo(serialNo, out productNo, out optionNo, out userNo, out keyNo);
            if (ok)
                ok = CheckSerialNo(productNo, optionNo, userNo, keyNo);
            return ok;
        }

        public bool CheckSerialNo(int productNo, int optionNo, string strUserNo, int keyNo)
        {
            int userNo = ConvertUserNo(strUserNo);
            return CheckSerialNo(productNo, optionNo, userNo, keyNo);
        }

        public bool CheckSerialNo(int productNo, int optionNo, int userNo, int keyNo)
        {
            var ok = CheckNoRange(productNo, optionNo, userNo);
            if (ok)
                ok = CheckProductNo(productNo);
            if (ok)
                ok = MakeKeyNo(productNo, optionNo, userNo) == keyNo;
            return ok;
        }

        public int MakeKeyNo(int productNo, int optionNo, string strUserNo)
        {
            int userNo = ConvertUserNo(strUserNo);
            return MakeKeyNo(productNo, optionNo, userNo);
        }

        /// <summary>
        /// Packs the three numbers into one integer: multiplying product by 131072 leaves room for
        /// option below it, and user fills the low six decimal digits, so 901, 5, 112 gives
        /// (901*131072+5)*1000000+112. After bit reversal a remainder of 0 becomes 36345, so keys
        /// lie in 1..36345, and 0 means the inputs were out of range.
        /// </summary>
        public int MakeKeyNo(int productNo, int optionNo, int userNo)
        {
            ulong key = 0;
            if (CheckNoRange(productNo, optionNo, userNo))
            {
                ulong rev = ((ulong)productNo * 131072 + (ulong)optionNo) * 1000000 + (ulong)userNo;
                key = bit_rev(rev) % 36345;
                if (key == 0) key += 36345;
            }
            return (int)key;
        }

        /// <summary>
        /// Reads at most six characters. A letter maps to its alphabet position mod 10 and any
        /// other non-digit to 9, so A1B2 gives 0,1,1,2 = 112, and K and A both give 0.
        /// </summary>
        public int ConvertUserNo(string strUserNo)
        {
            int userNo = 0;
            for (int i = 0; i < strUserNo.Length && i < 6; ++i)
            {
                char ch = strUserNo[i];
                int n = 0;
                if (ch >= '0' && ch <= '9')
                    n = ch - '0';
                else if (ch >= 'A' && ch <= 'Z')
                    n = (ch - 'A') % 10;
                else if (ch >= 'a' && ch <= 'z')
                    n = (ch - 'a') % 10;
                else
                    n = 9;
                userNo = userNo * 10 + n;
            }
            return userNo;
        }

        private bool ParseSerialNo(string serialNo, out int productNo, out int optionNo, out int userNo, out int keyNo)
        {
            bool ok = false;
            productNo = optionNo = userNo = keyNo = 0;
            // 解析序號
            var list = serialNo.Split('-');
            // Exactly four parts are required, unlike Auth's parser, which accepts more.
            if (list.Length == 4
                && int.TryParse(list[0], out productNo)  // XXX
                && int.TryParse(list[1], out optionNo)
                && int.TryParse(list[3], out keyNo))
            {
                userNo = ConvertUserNo(list[2]);
                ok = CheckNoRange(productNo, optionNo, userNo);
            }
            return ok;
        }

        private static bool CheckNoRange(int productNo, int optionNo, int userNo)
        {
            return productNo >= minProductNo && productNo <= maxProductNo
                && optionNo >= minOptionNo && optionNo <= maxOptionNo
                && userNo >= minUserNo && userNo <= maxUserNo;
        }

        /// <summary>
        /// The range check allows 900..999, but only 901 is accepted here, matching
        /// Auth.SoftWareIDCode.
        /// </summary>
        private static bool CheckProductNo(int productNo)
        {
            // 目前已指定的產品序號
            return productNo == 901;
        }

        // 64位元排列反轉
        private static ulong bit_rev(ulong src)
        {
            ulong ret = src;

            // Each step swaps neighbouring groups of 1, 2, 4, 8, 16 and then 32 bits. Division and
            // multiplication by powers of two act as shifts, and masking first keeps each product
            // within 64 bits.
            ret = ((ret & 0xAAAAAAAAAAAAAAAA) / 2) | ((ret & 0x5555555555555555) * 2);
            ret = ((ret & 0xCCCCCCCCCCCCCCCC) / 4) | ((ret & 0x3333333333333333) * 4);
            ret = ((ret & 0xF0F0F0F0F0F0F0F0) / 16) | ((ret & 0x0F0F0F0F0F0F0F0F) * 16);
            ret = ((ret & 0xFF00FF00FF00FF00) / 256) | ((ret & 0x00FF00FF00FF00FF) * 256);
            ret = ((ret & 0xFFFF0000FFFF0000) / 65536) | ((ret & 0x0000FFFF0000FFFF) * 65536);
            ret = ((ret & 0xFFFFFFFF00000000) / 4294967296) | ((ret & 0x00000000FFFFFFFF) * 4294967296);

            return ret;
        }
    }
}

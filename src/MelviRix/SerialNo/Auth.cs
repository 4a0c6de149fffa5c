/*
 * Holds one license record: a device serial, a function bitmask and a key, which together form a
 * serial of the form 901-FFFF-DDDDDD-K, plus the time the record was created. A record is built
 * from a serial string, generated for a device with function code 0, or filled by Load from an
 * encrypted file. Save writes it back through DESEncrypt and remembers the path, so the
 * no-argument Save can rewrite the same file. SerialNoChecker decides whether the key is valid. A
 * record whose device serial is the trial marker expires a fixed number of days after
 * AuthDateTime.
 */
using System;
using System.Collections.Generic;
 
using System.IO;
using System.Globalization;

namespace MelviRix.SerialNo
{
    [Serializable]
    public class Auth
    {
        /// <summary>
        /// Path of the file last saved to. It is also written into the file itself, so a loaded
        /// record can be re-saved in place with Save().
        /// </summary>
        private string filePath = "";

        public string SoftWareIDCode
        {
            get
            {
                return "901";
            }
        }

        public int FunctionCode
        {
            get;
            set;
        }

        public string DeviceIDCode
        {
            get;
            set;
        }

        public string KeyCode
        {
            get;
            set;
        }

        public string DeviceSerialNo
        {
            get;
            set;
        }

        public string SerialNo
        {
            get
            {
                // Rebuilds the serial from its parts and zero-pads FunctionCode to four digits:
                // code 5, device 123456 and key 789 give 901-0005-123456-789.
                return SoftWareIDCode + "-" + FunctionCode.ToString("D4") + "-" + DeviceIDCode + "-" + KeyCode;
            }
        }

        private static readonly string encryptKey = "ENCRYPTION_KEY";
        /// <summary>
        /// A record is a trial when its device serial equals this marker instead of a real device
        /// serial.
        /// </summary>
        private static readonly string trial = "TRIAL";
        private static readonly double trialLimit = 30;

        public bool IsTrial
        {
            get
            {
                return DeviceSerialNo == trial;
            }
        }

        public DateTime AuthDateTime
        {
            get;
            set;
        }

        public bool Expired
        {
            get
            {
                bool ret = false;

                if (IsTrial)
                {
                    // Only trial records can expire. A trial with AuthDateTime at noon on day 0
                    // counts as expired just after noon on day 30.
                    if (DateTime.Now > AuthDateTime + TimeSpan.FromDays(trialLimit))
                    {
                        ret = true;
                    }
                }

                return ret;
            }
        }

        public double DaysToExpire
        {
            get
            {
                // Counts whole elapsed days only, so 12.7 days after AuthDateTime this gives 30 -
                // 12 = 18; once a trial is past its limit the value goes negative.
                return trialLimit - (DateTime.Now - AuthDateTime).Days;
            }
        }

        /// <summary>
        /// Copies the function code, device ID and key from the serial without checking the key;
        /// AuthManager.CreateAuth validates the serial before calling this. With fewer than four
        /// parts those properties stay unset, and a non-numeric second part makes int.Parse throw.
        /// </summary>
        public Auth(string deviceSerialNo, string serialNo)
        {
            string softWareIDCode;
            int functionCode;
            string deviceIDCode;
            string keyCode;

            if (ParseSerialNo(serialNo, out softWareIDCode, out functionCode, out deviceIDCode, out keyCode))
            {
                this.FunctionCode = functionCode;
                this.DeviceIDCode = deviceIDCode;
                this.KeyCode = keyCode;
            }

            this.DeviceSerialNo = deviceSerialNo;
            // Starts the trial clock now; Load replaces this with the stored time.
            this.AuthDateTime = DateTime.Now;
        }

        /// <summary>
        /// Generates a serial for this device with no functions enabled. The device ID is the last
        /// six characters of the device serial, and the key is computed from product 901, function
        /// 0 and that ID.
        /// </summary>
        public Auth(string deviceSerialNo)
        {
            this.FunctionCode = 0;
            this.DeviceSerialNo = deviceSerialNo;
            this.DeviceIDCode = GetDeviceIDCode(this.DeviceSerialNo);

            SerialNoChecker checker = new SerialNoChecker();
            // MakeKeyNo returns 0 when the device ID converts to a value outside 1..999999, for
            // example "000000". KeyCode then becomes "0", and the serial will not pass
            // CheckSerialNo.
            this.KeyCode = checker.MakeKeyNo(int.Parse(this.SoftWareIDCode), FunctionCode, DeviceIDCode).ToString();

            this.AuthDateTime = DateTime.Now;
        }

        public Auth()
        {
            this.AuthDateTime = DateTime.Now;
        }

        public bool Load(string path)
        {
            bool isSuccess = false;
            try
            {
                if (File.Exists(path))
                {
                    string cipherStr = File.ReadAllText(path);
                    // Decrypt returns an empty string on failure. RecoverFromString rejects that
                    // because it splits into a single field.
                    string plainStr = DESEncrypt.Decrypt(cipherStr, encryptKey);
                    isSuccess = RecoverFromString(plainStr);
                }


                if (isSuccess)
                {
                    SerialNoChecker checker = new SerialNoChecker();
                    // Re-checks the key against the restored fields, so a file that decrypts but
                    // whose fields do not match their key is refused.
                    isSuccess = checker.CheckSerialNo(this.SerialNo);
                }

            }
            catch (Exception)
            {
                // Any parse or IO error, such as a bad number or date in the record, reports
                // failure. Fields restored before the error stay on the object.
                isSuccess = false;
            }

            return isSuccess;
        }

        public bool Save(string path)
        {
            bool isSuccess = false;
            try
            {
                // The path is stored before ConvertToString so that the encrypted record contains
                // the path it is written to.
                this.filePath = path;
                string plainStr = ConvertToString();
                string cipherStr = DESEncrypt.Encrypt(plainStr, encryptKey);
                File.WriteAllText(path, cipherStr);
                isSuccess = true;
                this.filePath = path;
            }
            catch (Exception)
            { 
            }
            return isSuccess; 
        }
        /// <summary>
        /// Rewrites the file this record was last saved to or loaded from. On a record never saved,
        /// the path is empty, File.WriteAllText throws, and Save(string) turns that into false.
        /// </summary>
        public bool Save()
        {
            return Save(this.filePath);
        }

        /// <summary>
        /// Accepts a new serial only if its key is valid and its device ID equals the last six
        /// characters of this record's device serial. On success only the in-memory fields change;
        /// the caller must Save.
        /// </summary>
        public bool ChangeSerialNo(string serialNo)
        {
            SerialNoChecker checker = new SerialNoChecker();

            bool isSuccess = checker.CheckSerialNo(serialNo);
            if (isSuccess)
            {
                string softWareIDCode;
                int functionCode;
                string deviceIDCode;
                string keyCode;

                if (ParseSerialNo(serialNo, out softWareIDCode, out functionCode, out deviceIDCode, out keyCode))
                {
                    if (GetDeviceIDCode(this.DeviceSerialNo) == deviceIDCode)
                    {
                        this.FunctionCode = functionCode;
                        this.DeviceIDCode = deviceIDCode;
                        this.KeyCode = keyCode;
                    }
                    else
                    { 
                        isSuccess = false;
                    }
                }
                else
                { 
                    isSuccess = false;
                }
            }
            return isSuccess;
        }

        public bool CheckAuth(AuthFunctionCode function)
        {
            // True when any bit overlaps. FunctionCode 0x0005 grants both CAN (0x0001) and REPORT
            // (0x0004), and a combined argument such as CAN|API passes if either bit is set.
            return (this.FunctionCode & (int)function) > 0;
        }

        /// <summary>
        /// Accepts four or more dash-separated parts and reads only the first four. The software ID
        /// it returns is ignored by the callers in this class.
        /// </summary>
        private bool ParseSerialNo(string serialNo, out string softwareIDCode, out int functionCode, out string deviceIDCode, out string keyNo)
        {
            bool rc = true;
            softwareIDCode = "901";
            functionCode = 0;
            deviceIDCode = string.Empty;
            keyNo = string.Empty;

            string[] splitted = serialNo.Split('-');
            if (splitted.Length > 3)
            {
                softwareIDCode = splitted[0];
                functionCode = int.Parse(splitted[1]);
                deviceIDCode = splitted[2];
                keyNo = splitted[3];
            }
            else
            {
                rc = false;
            }

            // A code with none of the CAN, REPORT, STABLE or API bits, such as 0x0002 (RESERVED
            // alone), is reduced to 0 while rc stays true.
            if (!CheckAuthFunctionCode(functionCode))
            { 
                functionCode = 0;
            }

            return rc;
        }

        private string GetDeviceIDCode(string deviceSerialNo)
        {
            string deviceIDCode = "";
            // Keeps the last six characters, so ABC1234567 gives 234567; a serial of six or fewer
            // characters is used as is.
            if (deviceSerialNo.Length > 6)
            {
                deviceIDCode = deviceSerialNo.Substring(deviceSerialNo.Length - 6, 6);
            }
            else
            { 
                deviceIDCode = deviceSerialNo;
            }
            return deviceIDCode;
        }

        /// <summary>
        /// Six fields joined with ';' in the order RecoverFromString reads them. The date uses an
        /// invariant format with whole seconds, so sub-second time is lost across a save and load.
        /// </summary>
        private string ConvertToString()
        {
            string format = "yyyy/MM/dd HH:mm:ss";

            List<string> strList = new List<string>();

            strList.Add(FunctionCode.ToString());
            strList.Add(DeviceIDCode);
            strList.Add(DeviceSerialNo);
            strList.Add(KeyCode);
            strList.Add(AuthDateTime.ToString(format, CultureInfo.InvariantCulture));
            strList.Add(filePath);

            return String.Join(";", strList.ToArray());
        }

        /// <summary>
        /// Needs at least six ';'-separated fields. Fields are read by position, so no stored value
        /// may contain ';'.
        /// </summary>
        private bool RecoverFromString(string str)
        {
            bool rc = true;
            string[] splitted = str.Split(';');
            if (splitted.Length > 5)
            {
                string format = "yyyy/MM/dd HH:mm:ss";
                this.FunctionCode = int.Parse(splitted[0]);
                this.DeviceIDCode = splitted[1];
                this.DeviceSerialNo = splitted[2];
                this.KeyCode = splitted[3];
                this.AuthDateTime = DateTime.ParseExact(splitted[4], format, CultureInfo.InvariantCulture);
                this.filePath = splitted[5];
            }
            else
            {
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// RESERVED (0x0002) is not among the bits tested.
        /// </summary>
        private bool CheckAuthFunctionCode(int functionCode)
        {
            bool isCheckSuccess = false;
            if (((functionCode & (int)AuthFunctionCode.CAN) > 0) ||
                ((functionCode & (int)AuthFunctionCode.REPORT) > 0) ||
                ((functionCode & (int)AuthFunctionCode.STABLE) > 0) ||
                ((functionCode & (int)AuthFunctionCode.API) > 0))
            {
                isCheckSuccess = true;
            }

            return isCheckSuccess;
        }
    }
}

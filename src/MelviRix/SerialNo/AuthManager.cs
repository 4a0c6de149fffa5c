/*
 * Keeps a process-wide list of license records and answers which functions are enabled.
 * LoadAuthFile replaces the list with every .lic file in a folder that loads and passes the key
 * check. ImportAuth saves a validated record under a new random name in the common application
 * data folder and appends it, and ChangeAuth updates and re-saves the first record for a device.
 * Checks filter the list by expiry and by device, taken from the argument or from
 * SetCurrentDevice. All state is static, so every AuthManager instance sees the same records.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace MelviRix.SerialNo
{
    /// <summary>
    /// Bit flags stored in Auth.FunctionCode. A serial's second part is their decimal sum: 0021 is
    /// 0x0015, which is CAN | REPORT | API.
    /// </summary>
    [Flags]
    public enum AuthFunctionCode
    { 
        NONE = 0x0000,
        CAN = 0x0001,
        RESERVED = 0x0002,
        REPORT = 0x0004,
        STABLE = 0x0008,
        API = 0x0010
    }

    public class AuthManager
    {
        private static List<Auth> auths = new List<Auth>();
        /// <summary>
        /// Device serial used by the one-argument CheckAuth and by GetCurrentAuth; it stays null
        /// until SetCurrentDevice is called.
        /// </summary>
        private static string currentDevice;

        public static string authFileSubFolder = "iSMARTDAC_Data";

        public AuthManager()
        { 
        }

        /// <summary>
        /// Clears the list before reading, so earlier records whose files are gone disappear. Files
        /// that fail to decrypt, parse or pass the key check are skipped silently. False is
        /// returned only when finding the folder or listing it throws, for example for a given path
        /// that does not exist, and the list is then empty.
        /// </summary>
        public static bool LoadAuthFile(string path = "")
        { 
            bool isLoadSuccess = true;
            AuthManager.auths = new List<Auth>();

            try
            {
                if (path == "")
                {
                    path = GetAuthFolder();
                }

                DirectoryInfo dirInfo = new DirectoryInfo(path);
                FileInfo[] files = dirInfo.GetFiles("*.lic");

                if (files != null && files.Length > 0)
                { 
                    // 有找到授權檔
                    // 檢查序號
                    for (int i = 0; i < files.Length; i++)
                    {
                        Auth newAuth = new Auth();
                        if (newAuth.Load(files[i].FullName))
                        {
                            AuthManager.auths.Add(newAuth);
                        }
                    }
                }
            }
            catch (Exception)
            {
                isLoadSuccess = false;
            }
            return isLoadSuccess;
        }

        /// <summary>
        /// Requires a valid key but does not look for an existing record of the same device, so
        /// importing twice gives two files and two entries. The file name is a new GUID, which also
        /// becomes the record's stored path.
        /// </summary>
        public static bool ImportAuth(Auth auth)
        {
            bool isImportSuccess = false;
            if (auth != null)
            {
                SerialNoChecker checker = new SerialNoChecker();
                if (checker.CheckSerialNo(auth.SerialNo))
                {
                    string folder = GetAuthFolder();
                    try
                    {
                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }

                        string extName = ".lic";

                        string tempFileName = Guid.NewGuid().ToString();

                        string path = Path.Combine(folder, tempFileName + extName);
                        isImportSuccess = auth.Save(path);
                        if (isImportSuccess)
                        {
                            AuthManager.auths.Add(auth);
                        }
                    }
                    catch (Exception)
                    {
                        isImportSuccess = false;
                    }
                }
            }
            return isImportSuccess;
        }

        /// <summary>
        /// Returns null for a serial that fails the key check. The record is neither saved nor
        /// added to the list; ImportAuth does that.
        /// </summary>
        public static Auth CreateAuth(string deviceSerialNo, string serialNo)
        {
            Auth newAuth = null; 
            SerialNoChecker checker = new SerialNoChecker();
            if (checker.CheckSerialNo(serialNo))
            {
                newAuth = new Auth(deviceSerialNo, serialNo);
            }
            return newAuth;
        }

        /// <summary>
        /// Works on the first loaded record whose device serial matches. Returns false if there is
        /// none, if the new serial is rejected, or if re-saving to its stored path fails.
        /// </summary>
        public static bool ChangeAuth(string deviceSerialNo, string serialNo)
        {
            bool isSuccess = false;

            Auth oldAuth = GetAuth(deviceSerialNo);

            if (oldAuth != null)
            {
                isSuccess = oldAuth.ChangeSerialNo(serialNo);

                if (isSuccess)
                {
                    isSuccess = oldAuth.Save();
                }
            }

            return isSuccess;
        }

        public static bool CheckAuth(AuthFunctionCode function)
        { 
            bool isAuth = false;

            // A request containing the CAN bit is granted by any loaded record with an overlapping
            // bit, whatever its expiry or device. Other requests look only at unexpired records
            // for the current device or trial records.
            if ((function & AuthFunctionCode.CAN) != 0x0000)
            {
                // CAN功能  有發現有此功能的授權即可使用
                foreach(Auth auth in auths)
                {
                    if (auth.CheckAuth(function))
                    {
                        isAuth = true;
                        break;
                    }
                }
            }
            else
            {
                if (AuthManager.auths != null)
                {
                    // A trial record counts for every device, whatever currentDevice holds.
                    List<Auth> enableAuths = auths.Where(a => (!a.Expired) && (a.DeviceSerialNo == AuthManager.currentDevice || a.IsTrial)).ToList();

                    if (enableAuths != null && enableAuths.Count > 0)
                    {
                        foreach (Auth auth in enableAuths)
                        {
                            if (auth.CheckAuth(function))
                            {
                                isAuth = true;
                                break;
                            }
                        }
                    }
                }
            }
            return isAuth;
        }

        /// <summary>
        /// Same filter as the non-CAN branch above, but for the given device and without the CAN
        /// shortcut.
        /// </summary>
        public static bool CheckAuth(string deviceSerialNo, AuthFunctionCode function)
        {
            bool isAuth = false;

            if (AuthManager.auths != null)
            {
                List<Auth> enableAuths = auths.Where(a => (!a.Expired) && (a.DeviceSerialNo == deviceSerialNo || a.IsTrial)).ToList();

                if (enableAuths != null && enableAuths.Count > 0)
                {
                    foreach (Auth auth in enableAuths)
                    {
                        if (auth.CheckAuth(function))
                        {
                            isAuth = true;
                            break;
                        }
                    }
                }
            }

            return isAuth;
        }

        public static void SetCurrentDevice(string currentDeviceSerialNo)
        {
            AuthManager.currentDevice = currentDeviceSerialNo;
        }

        /// <summary>
        /// Returns the first record whose device serial equals currentDevice, ignoring expiry and
        /// functions; the loop stops once one is found.
        /// </summary>
        public static Auth GetCurrentAuth()
        { 
            Auth auth = null;
            if (AuthManager.auths != null)
            {
                for (int i = 0; i < AuthManager.auths.Count  && auth == null; i++)
                {
                    if (AuthManager.auths[i].DeviceSerialNo == AuthManager.currentDevice)
                    {
                        auth = AuthManager.auths[i];
                    }
                }
            }

            return auth;
        }

        public static Auth GetAuthByIndex(int index)
        {
            Auth auth = null;
            if (AuthManager.auths != null && index >= 0 && index < AuthManager.auths.Count)
            {
                auth = AuthManager.auths[index];
            }
            return auth;
        }

        /// <summary>
        /// Collects, in list order, every record with any bit in common with functionCode, ignoring
        /// expiry and device.
        /// </summary>
        public static List<Auth> GetAuths(AuthFunctionCode functionCode)
        {
            List<Auth> auths = new List<Auth>();

            int authNum = GetAuthNum();
            for (int i = 0; i < authNum; i++)
            {
                Auth oneAuth = GetAuthByIndex(i);
                if (oneAuth.CheckAuth(functionCode))
                { 
                    // 有功能認證
                    auths.Add(oneAuth);
                }
            }
            return auths;
        }

        public static int GetAuthNum()
        {
            int count = 0;
            if (AuthManager.auths != null)
            {
                count = AuthManager.auths.Count;
            }
            return count;
        }

        /// <summary>
        /// True if a non-trial record exists for the device, whatever its functions or age.
        /// </summary>
        public static bool HasAuth(string deviceSerialNo)
        {
            bool hasAuth = false;
            if (AuthManager.auths != null)
            {
                List<Auth> enableAuths = auths.Where(a => a.IsTrial == false && a.DeviceSerialNo == deviceSerialNo).ToList();
                
                hasAuth = (enableAuths != null && enableAuths.Count > 0);
            }
            return hasAuth;
        }

        /// <summary>
        /// Matches FunctionCode exactly instead of by bits, so a trial with 0x0005 is not returned
        /// for 1; expiry is not checked.
        /// </summary>
        public static Auth GetTrialAuth(int functionCode)
        {
            Auth auth = null;
            if (AuthManager.auths != null)
            {
                List<Auth> trialAuths = auths.Where(a => a.IsTrial == true && a.FunctionCode == functionCode).ToList(); 
                if (trialAuths != null && trialAuths.Count > 0)
                {
                    auth = trialAuths.First();
                }
            }
            return auth;
        }

        /// <summary>
        /// Folder under the machine-wide application data directory, created on first use.
        /// ImportAuth and the default LoadAuthFile share it.
        /// </summary>
        private static string GetAuthFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AuthManager.authFileSubFolder);


            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            return folder;
        }

        /// <summary>
        /// Keeps one record per device: an existing record takes the new serial through
        /// ChangeSerialNo, whose result is ignored and which does not save.
        /// </summary>
        private static void AddAuth(Auth newAuth)
        {
            Auth oldAuth = GetAuth(newAuth.DeviceSerialNo);
            if (oldAuth != null)
            {
                oldAuth.ChangeSerialNo(newAuth.SerialNo);
            }
            else
            {
                AuthManager.auths.Add(newAuth);
            }
        }

        /// <summary>
        /// Returns the first match in list order, or null.
        /// </summary>
        private static Auth GetAuth(string deviceSerialNo)
        {
            Auth auth = null;

            List<Auth> sameDeviceAuths = auths.Where(a => a.DeviceSerialNo == deviceSerialNo).ToList();

            if (sameDeviceAuths != null && sameDeviceAuths.Count > 0)
            {
                auth = sameDeviceAuths.First();
            }

            return auth;
        }
    }
}

/*
 * Command-line example that loads the stored licences and selects the device given as the first
 * argument. If a second argument is given, it installs that serial number as the device's licence,
 * or replaces the existing one. It then prints whether the current device is licensed for each of
 * four functions.
 */
using System;
using MelviRix.SerialNo;

namespace AuthExample
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: dotnet run --project examples/AuthExample -- DEVICE_SERIAL_NO [SERIAL_NO]");
                return;
            }

            string deviceSerialNo = args[0];
            AuthManager.LoadAuthFile();
            AuthManager.SetCurrentDevice(deviceSerialNo);

            if (args.Length > 1)
            {
                bool isSuccess = false;
                // A device that already holds a licence gets its serial changed. Otherwise a new
                // licence is created and imported. An invalid serial makes CreateAuth return null,
                // which ImportAuth refuses, so either path ends with isSuccess false.
                if (AuthManager.HasAuth(deviceSerialNo))
                {
                    isSuccess = AuthManager.ChangeAuth(deviceSerialNo, args[1]);
                }
                else
                {
                    isSuccess = AuthManager.ImportAuth(AuthManager.CreateAuth(deviceSerialNo, args[1]));
                }

                if (!isSuccess)
                {
                    Console.WriteLine("Invalid serial number");
                }
            }

            AuthFunctionCode[] functions = { AuthFunctionCode.CAN, AuthFunctionCode.REPORT, AuthFunctionCode.STABLE, AuthFunctionCode.API };
            foreach (AuthFunctionCode function in functions)
            {
                // The one-argument CheckAuth tests the device chosen by SetCurrentDevice above.
                Console.WriteLine(function + ": " + (AuthManager.CheckAuth(function) ? "licensed" : "not licensed"));
            }
        }
    }
}

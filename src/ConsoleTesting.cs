/*
 * Sets up logging, prints whether the license check reports a valid license, prints the machine's
 * host name, then waits for a key press.
 */
using System;

namespace Minobex.SFTPDestination
{
    public class ConsoleTesting
    {
        public static void Main()
        {

			Logging.SetupLogging();

            if (License.GetLicense(null, LicenseRefreshType.None).IsLicenseValid)
                Console.WriteLine("License validated.");
            else
                Console.WriteLine("License invalid or expired!");


            Console.WriteLine(System.Net.Dns.GetHostName());
            // Blocks until a key is pressed, so the output stays on screen before the program
            // exits.
            Console.ReadKey();

        }
    }
}

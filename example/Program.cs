/*
 * Runs one client session against the licence server named by the two arguments, host then port,
 * and prints each answer in turn, from greeting and connect through licence, data source lock and
 * counts to disconnect.
 */
using System;
using System.Globalization;
using LicenceClient;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// Usage: Example SERVER PORT. Does a caller's part against the licence server there.
        /// </summary>
        static void Main(string[] args)
        {
            using (IGarreTia licence = new GarreTia())
            {
                // Must come before the calls below so they reach this server; a missing argument
                // throws IndexOutOfRangeException and a port that is not an integer throws
                // FormatException.
                licence.OverrideConfig(args[0], int.Parse(args[1], CultureInfo.InvariantCulture));

                Console.WriteLine("Hello: {0}", licence.Hello());

                Console.WriteLine("Connect: {0}", licence.Connect("Example", Environment.UserName));

                Console.WriteLine("Customer: {0}", licence.Customer);

                bool haveLicence = licence.GetLicence(1, "ExampleData");
                Console.WriteLine("GetLicence: {0}{1}", haveLicence, haveLicence ? "" : " (" + licence.LastError + ")");

                Console.WriteLine("SetDataSource: {0}, LockDataSource: {1}, HaveLock: {2}", licence.SetDataSource("ExampleData"), licence.LockDataSource(), licence.HaveLock);

                int used = 0;
                int free = 0;
                // The total comes back as the return value, while used and free are written
                // through ref.
                int total = licence.LicenceCount(1, ref used, ref free);
                Console.WriteLine("LicenceCount: {0} total, {1} used, {2} free", total, used, free);

                Console.WriteLine("GetConnectionCount: {0}", licence.GetConnectionCount());

                licence.Disconnect();
                Console.WriteLine("Disconnect, IsConnected: {0}", licence.IsConnected);
            }
        }
    }
}

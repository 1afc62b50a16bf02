/*
 * Uploads the file named by the second argument over YMODEM, using the port named by the first
 * argument, and prints each status code the client returns.
 */
using System;
using Fenmelin.YMODEM;

namespace YmodemExample
{
    // Usage: YmodemExample.exe PORT FILE
    class Program
    {
        static void Main(string[] args)
        {
            int reported = 0;
            // Each report is added to the running total before it is printed.
            var progress = new Progress<int>(step => Console.WriteLine("Progress: " + (reported += step)));
            var client = new yModemClient(progress, 1);

            Console.WriteLine("Connect: " + client.Connect(args[0], 115200, 5000));
            Console.WriteLine("Setup code file: " + client.setupCodeFile(args[1]));
            // Result blocks Main until the send task ends.
            Console.WriteLine("Send file: " + client.YmodemSendFile().Result);
            Console.WriteLine("Disconnect: " + client.Disconnect());
        }
    }
}

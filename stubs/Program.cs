// Stand-in for the translation web service, which can't be had here: it serves, on the loopback
// address given as its argument, what the library calls. It is not the real server.
using System;
using System.Threading;

namespace TranslationServerStub
{
    public static class Program
    {
        /// <summary>
        /// Serves on the address given, e.g. http://127.0.0.1:5000/, until the process is ended.
        /// </summary>
        public static void Main(string[] args)
        {
            var address = args.Length > 0 ? args[0] : "http://127.0.0.1:5000/";
            new TranslationServer().Start(address);
            Console.WriteLine($"Stand-in translation server listening on {address}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

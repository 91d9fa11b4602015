// Stand-in for the game's backend server (not the real server): runs it until Enter or Ctrl+C.
using System;
using System.Threading;

namespace Backend.Stub
{
    public static class Program
    {
        public static void Main()
        {
            BackendServer.Start();
            Console.WriteLine("Listening on http://localhost:8080/ - press Enter or Ctrl+C to stop.");
            ManualResetEventSlim done = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                done.Set();
            };
            // Without console input (stdin closed) only Ctrl+C stops it.
            Thread reader = new Thread(() =>
            {
                if (Console.ReadLine() != null)
                {
                    done.Set();
                }
            }) { IsBackground = true };
            reader.Start();
            done.Wait();
            BackendServer.Stop();
        }
    }
}

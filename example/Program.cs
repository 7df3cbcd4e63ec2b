/*
 * Asks AutoUpdater whether each SentinelObject value is current, passing the version given as the
 * first argument, and downloads any that are not. A failed check is printed and sets exit code 1,
 * but the loop goes on to the next object. The main thread blocks until each download's completion
 * callback fires, so downloads run one after another.
 */
using System;
using System.Threading;
using Updater;

namespace Example
{
    // Usage: Example <running bootstrapper's version>
    public class Program
    {
        public static void Main(string[] args)
        {
            foreach (SentinelObject sentinelObject in Enum.GetValues(typeof(SentinelObject)))
            {
                bool upToDate;
                try
                {
                    // Result blocks until the check ends and wraps any failure in an
                    // AggregateException, which is why the catch below unwraps InnerException.
                    upToDate = AutoUpdater.VerifyObjectVersion(sentinelObject, args[0]).Result;
                }
                catch (AggregateException e)
                {
                    Console.WriteLine("{0}: version check failed: {1}", sentinelObject, e.InnerException.Message);
                    Environment.ExitCode = 1;
                    continue;
                }

                Console.WriteLine("{0}: {1}", sentinelObject, upToDate ? "up to date" : "out of date, downloading");
                if (upToDate) continue;

                var finished = new ManualResetEvent(false);
                AutoUpdater.DownloadObject(sentinelObject, (sender, e) =>
                {
                    // A null Error means the download completed.
                    Console.WriteLine(e.Error == null ? "  finished" : "  failed: " + e.Error.Message);
                    finished.Set();
                }, (sender, e) => Console.WriteLine("  {0} of {1} bytes", e.BytesReceived, e.TotalBytesToReceive));
                // Without this wait the loop would start the next object, or Main would return and
                // end the process, before the download's callbacks ran.
                finished.WaitOne();
            }
        }
    }
}

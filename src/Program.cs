/*
 * Runs the mailbox watcher from the console. It loads the profile named by the single argument and
 * starts StartExchangeOTF on a worker thread. It then polls every 500 ms until Enter, Ctrl+C or
 * the worker ending on its own, and afterwards calls StopExchangeOTF and joins the worker. It
 * exits with 2 on bad arguments, 0 when StartExchangeOTF returned true, and otherwise 1 after
 * printing ErrorString.
 */
using System;
using System.Threading;
using XMLManager;

namespace LansaZo
{
    /// <summary>The start of the back end: LansaZo.exe &lt;profile file&gt;.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: LansaZo.exe <profile file>");
                return 2;
            }
            Profile profile = Profile.Load(args[0]);
            DDCExchangeOTF otf = new DDCExchangeOTF();
            bool bStarted = false;
            Thread worker = new Thread(() => bStarted = otf.StartExchangeOTF(profile));
            worker.Start();

            ManualResetEvent stop = new ManualResetEvent(false);
            // Setting e.Cancel keeps the process alive, so the stop call and join below still run
            // after Ctrl+C.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            // At end of input ReadLine returns null and nothing is set, so only Enter, Ctrl+C or
            // the worker's end stop the loop.
            Thread reader = new Thread(() => { if (Console.ReadLine() != null) stop.Set(); });
            reader.IsBackground = true;
            reader.Start();
            Console.WriteLine("Watching the mailboxes of profile " + profile.Name + ". Press Enter or Ctrl+C to stop.");

            // StartExchangeOTF returns by itself when it cannot start.
            while (!stop.WaitOne(500) && worker.IsAlive)
            {
            }
            otf.StopExchangeOTF();
            worker.Join();
            Console.WriteLine(bStarted ? "Stopped." : "Not started: " + otf.ErrorString);
            return bStarted ? 0 : 1;
        }
    }
}

/*
 * Runs the communication service under the native service host, or runs it in the console when a
 * --console argument is given. In console mode, CommunicationServiceManager runs until Ctrl+C or
 * process exit, and then Stop is called.
 */
using System;
using System.Threading;
using SyviRo.Loader.CommunicationService.ServiceHost;

namespace SyviRo.Loader.CommunicationService
{
    internal class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Makes legacy code-page encodings available, which .NET Core does not include by
            // default.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // The flag is matched case-insensitively anywhere in args, and the full args are still
            // passed to Start.
            bool hasConsoleArg = Array.Exists(args, arg => string.Equals(arg, "--console", StringComparison.OrdinalIgnoreCase));
            if (!hasConsoleArg)
            {
                NativeServiceBase.Run(new CommunicationServiceHostNetCore());
                return 0;
            }

            var communicationServiceManager = new CommunicationServiceManager();

            using (var shutdownEvent = new ManualResetEvent(false))
            {
                Console.CancelKeyPress += (sender, eventArgs) =>
                {
                    // Setting Cancel keeps the process alive, so Stop runs after WaitOne returns.
                    eventArgs.Cancel = true;
                    shutdownEvent.Set();
                };

                AppDomain.CurrentDomain.ProcessExit += (sender, eventArgs) =>
                {
                    // After Ctrl+C the event is already disposed when the process exits.
                    if (!shutdownEvent.SafeWaitHandle.IsClosed) shutdownEvent.Set();
                };

                communicationServiceManager.Start(args);
                Console.WriteLine("CommunicationService running in console mode. Press Ctrl+C to stop.");
                shutdownEvent.WaitOne();
                communicationServiceManager.Stop();
            }

            return 0;
        }
    }
}

/*
 * Runs the app as a single instance per user. A new launch first tries to pass its command-line
 * arguments over a named pipe to an instance that is already running, and exits if that works.
 * Otherwise it starts a WPF application and listens on the same pipe for later launches. Bucket
 * arguments from this launch and from every later one go to the controller, which copies the files
 * into that bucket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ZENBEVIK.Ingest.Services;
using ZENBEVIK.Ingest.UI;

namespace ZENBEVIK.Ingest
{
    public static class Program
    {
        /// <summary>
        /// The pipe name includes the user name, so each Windows user gets a separate instance and
        /// pipe.
        /// </summary>
        private static readonly string PipeName = "ZENBEVIK.Ingest." + Environment.UserName;

        [STAThread]
        public static void Main(string[] args)
        {
            // A running instance has taken the arguments, so this process has nothing left to do.
            if (HandOverToRunningInstance(PipeName, args))
            {
                return;
            }

            // OnExplicitShutdown keeps the process alive with no windows open; it ends only when
            // something calls Shutdown.
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            ErrorReporter.Initialize(application);
            using (var controller = new AppController())
            {
                application.Startup += (_, __) =>
                {
                    // The listener resumes on thread-pool threads (ConfigureAwait(false)), so each
                    // received batch is marshalled to the UI dispatcher before it touches the
                    // controller. The returned task is not awaited, and its loop runs for the life
                    // of the app.
                    _ = ListenForArguments(PipeName, received => application.Dispatcher.BeginInvoke(new Action(() => CopySentFiles(controller, received))));
                    controller.Start();
                    // The first launch's own arguments take the same path as those received later.
                    CopySentFiles(controller, args);
                };
                application.Run();
            }
        }

        public static bool HandOverToRunningInstance(string pipeName, string[] args)
        {
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                try
                {
                    // Waits up to 500 ms. A timeout means no instance is listening, so this
                    // process becomes the running one.
                    client.Connect(500);
                }
                catch (TimeoutException)
                {
                    return false;
                }

                // Disposing the writer flushes it and closes the pipe, which the server reads as
                // end of stream. The encoding writes no byte order mark.
                using (var writer = new StreamWriter(client, new UTF8Encoding(false)))
                {
                    foreach (string argument in args)
                    {
                        // Sends one argument per line, so an argument containing a newline arrives
                        // as several.
                        writer.WriteLine(argument);
                    }
                }

                return true;
            }
        }

        public static async Task ListenForArguments(string pipeName, Action<string[]> received)
        {
            while (true)
            {
                // Allows one server instance, and a fresh one is created after each client
                // finishes, so clients are served one at a time.
                using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    await server.WaitForConnectionAsync().ConfigureAwait(false);
                    var arguments = new List<string>();
                    using (var reader = new StreamReader(server, Encoding.UTF8))
                    {
                        string line;
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            arguments.Add(line);
                        }
                    }

                    received(arguments.ToArray());
                }
            }
        }

        /// <summary>
        /// Accepts "--bucket &lt;id&gt; [paths...]". For example, {"--bucket","a1","C:\x.txt"}
        /// yields id "a1" and paths {"C:\x.txt"}. Null input, "--bucket" alone, or any other first
        /// argument returns false with a null id and empty paths.
        /// </summary>
        public static bool TryParseBucketArguments(string[] args, out string bucketId, out string[] paths)
        {
            bucketId = null;
            paths = new string[0];
            if (args == null || args.Length < 2 || args[0] != ShellIntegrationService.BucketArgument)
            {
                return false;
            }

            bucketId = args[1];
            paths = args.Skip(2).ToArray();
            return true;
        }

        private static void CopySentFiles(AppController controller, string[] args)
        {
            if (!TryParseBucketArguments(args, out var bucketId, out var paths))
            {
                return;
            }

            var bucket = controller.FindBucket(bucketId);
            // An unknown or deleted bucket id shows a warning instead of copying.
            if (bucket == null)
            {
                UserDialogService.Default.ShowWarning("Корзина для отправленных файлов не найдена.");
                return;
            }

            controller.CopyDroppedFiles(bucket, paths);
        }
    }
}

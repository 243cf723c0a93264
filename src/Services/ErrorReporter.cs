/*
 * Routes exceptions from the WPF dispatcher, Windows Forms threads, the app domain, unobserved
 * tasks and wrapped delegates into Show, which logs each one and shows its innermost message in an
 * error dialog. Initialize must run once at startup to attach the handlers, while Run and RunAsync
 * cover code the caller wraps explicitly. The static _isShowing flag makes Show non-reentrant
 * across all threads and sources, so an error raised while a dialog is already up is neither
 * logged nor shown.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ZENBEVIK.Ingest.Services
{
    public static class ErrorReporter
    {
        /// <summary>
        /// Holds 1 while Show is logging or displaying and 0 otherwise; it is changed only through
        /// Interlocked, so all threads see the same value.
        /// </summary>
        private static int _isShowing;

        public static void Initialize(Application application)
        {
            if (application == null)
            {
                throw new ArgumentNullException("application");
            }

            application.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            // Makes Windows Forms send thread exceptions to ThreadException instead of its own
            // dialog; the library requires this call before any Forms control is created.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += OnThreadException;
        }

        public static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Show(exception);
            }
        }

        public static async Task RunAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception exception)
            {
                Show(exception);
            }
        }

        public static void Show(Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            // Sets the flag and reads its old value in one atomic step; if another call already
            // holds it, this error is dropped rather than queued.
            if (Interlocked.Exchange(ref _isShowing, 1) == 1)
            {
                return;
            }

            try
            {
                ErrorLogService.LogException(exception, "user-visible");
                string message = BuildMessage(exception);
                UserDialogService.Default.ShowError(message);
            }
            finally
            {
                // The reset sits in finally so that a throwing logger or dialog does not leave the
                // flag stuck at 1 and silence every later error.
                Interlocked.Exchange(ref _isShowing, 0);
            }
        }

        private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Show(e.Exception);
            // Marking the exception handled keeps WPF from ending the application after the dialog
            // closes.
            e.Handled = true;
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Show(e.Exception);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object and may not be an Exception, so its string form
            // is wrapped in one to fit Show's signature.
            Show(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Show(e.Exception);
            // Marks the task exception observed so the runtime does not escalate it further.
            e.SetObserved();
        }

        private static string BuildMessage(Exception exception)
        {
            Exception cause = Unwrap(exception);
            return "Произошла ошибка:" + Environment.NewLine + cause.Message;
        }

        /// <summary>
        /// Peels off wrappers until neither rule applies. Example: an AggregateException holding
        /// one TargetInvocationException whose inner exception is an IOException yields the
        /// IOException. An AggregateException with two inner exceptions is returned unchanged, so
        /// its own message is shown.
        /// </summary>
        private static Exception Unwrap(Exception exception)
        {
            Exception current = exception;
            while (true)
            {
                var aggregate = current as AggregateException;
                if (aggregate != null && aggregate.InnerExceptions.Count == 1)
                {
                    current = aggregate.InnerExceptions[0];
                    continue;
                }

                var invocation = current as TargetInvocationException;
                if (invocation != null && invocation.InnerException != null)
                {
                    current = invocation.InnerException;
                    continue;
                }

                return current;
            }
        }
    }
}

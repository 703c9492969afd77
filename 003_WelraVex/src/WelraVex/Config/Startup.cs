/*
 * Runs the add-in's startup and shutdown sequences and installs process-wide handlers for
 * unhandled exceptions. RunStartupTasks first hooks the AppDomain, WinForms and WPF dispatcher
 * exception events under their own guard. It then runs ordered initialization steps inside one
 * try: assembly resolution, settings, TLS, host window handle, toasts, database, connection info,
 * the scheduler and the first-run flag. An exception from any step, other than a toast type-load
 * failure, skips every later step and is only logged. RunShutdownTasks stops services and shuts
 * logging down last, so the earlier steps can still log.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using EnvDTE80;
using WelraVex.Logging;
using WelraVex.Properties;
using WelraVex.Utils;
using WelraVex.Utils.Toasts;
using WelraVex.VCS;
using WelraVex.Database;

namespace WelraVex.Config
{
    public static class Startup
    {
        public static void RunStartupTasks(DTE2 applicationObject)
        {
            void PrepExceptionHandlers()
            {
                // WPF's Application is named in its own method, so that where WPF is missing (mono) the failure comes inside this try.
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                void HookDispatcherUnhandledException() => System.Windows.Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
                try
                {
                    // The AppDomain and WinForms handlers are attached before the WPF hook, so
                    // they stay in place if the WPF hook throws.
                    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                    System.Windows.Forms.Application.ThreadException += Application_ThreadException;
                    HookDispatcherUnhandledException();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex);
                }
            }

            PrepExceptionHandlers();
            try
            {
                AssemblyResolver.RegisterAssemblyResolver();

                Settings.Load();
                // The |= keeps whatever protocols were already enabled and adds TLS 1.1 and 1.2 to
                // them.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // AssignHandle attaches to the host's existing main window instead of creating
                // one. The DTE handle is an int, hence the cast to IntPtr, and it is stored only
                // when non-zero.
                var nativeWindow = new System.Windows.Forms.NativeWindow();
                nativeWindow.AssignHandle((System.IntPtr)applicationObject.MainWindow.HWnd);
                if (nativeWindow.Handle != IntPtr.Zero)
                    Common.SetSsmsWindowHandle(nativeWindow);
                // Only type-load failures from toast setup are downgraded to a warning. Any other
                // exception here falls through to the outer catch and skips the database,
                // connection and scheduler steps.
                try
                {
                    Notify.Init();
                    // Show startup toast.
                    Notify.ShowIfAvailable(WelraVex.Utils.Toasts.Logic.TriggerEventType.Startup, null);
                }
                catch (TypeLoadException ex)
                {
                    ExceptionHandler.Warn(ex, "toast-init-type-load-failed", null, false);
                }
                // Initialize database context
                DatabaseContext.Init();

                ConnectionInfo.Init();
                WelraVex.VCS.SchedulerService.Start();
                // The flag is set and saved after every other step, so a startup that throws
                // earlier never records the first run.
                if (!Settings.CurrentSettings.HadFirstRun)
                {
                    Settings.CurrentSettings.HadFirstRun = true;
                    Settings.Save();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex);
            }
        }
        public static void RunShutdownTasks()
        {
            // All steps share one try, so an exception in one skips the rest, including the
            // logging shutdown.
            try
            {
                Notify.Shutdown();
                DatabaseContext.Shutdown();
                SchedulerService.Stop();
                // The final messages are written before WelraVexLog.Shutdown flushes and closes
                // the log factory.
                WelraVex.Logging.ApplicationLog.Debug("Exit");
                WelraVex.Logging.WelraVexLog.Get("Startup").Debug("Shutdown tasks completed.");
                WelraVex.Logging.WelraVexLog.Shutdown();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex);
            }
        }

        private static void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Every dispatcher exception is warned about, but only those whose Source begins
                // with "WelraVex" are marked handled; the rest stay unhandled for the host.
                ExceptionHandler.Warn(e?.Exception, "C_DUE Exception", $"Source: {e?.Exception?.Source}  Handled? {e?.Handled}");

                if (e?.Exception?.Source?.StartsWith("WelraVex") == true)
                {
                    e.Handled = true;
                    ExceptionHandler.Log(e.Exception);
                }
            }
            catch (Exception)
            {
                // If the main exception handler fails, use the minimal one to avoid recursion
                ExceptionHandler_Minimal.LogSafely(e?.Exception, "Current_DispatcherUnhandledException");
            }
        }
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Cast as Exception and pass the thing. No cast presents a hint that the thrower wasn't Exception - this is an interesting thing worth logging.
                if (e?.ExceptionObject is Exception exceptionObject)
                {
                    // AppDomain exceptions cannot be marked handled here; show is set only when
                    // the exception's Source begins with "WelraVex".
                    ExceptionHandler.Log(exceptionObject, nameof(CurrentDomain_UnhandledException), show: exceptionObject.Source?.StartsWith("WelraVex") == true);
                }
                else
                {
                    ExceptionHandler.Warn(new Exception($"Unhandled exception of type: {e?.ExceptionObject?.GetType().FullName ?? "null"}"), nameof(CurrentDomain_UnhandledException) + "_NoType", show: true);
                }
            }
            catch (Exception)
            {
                if (e?.ExceptionObject is Exception ex)
                {
                    ExceptionHandler_Minimal.LogSafely(ex, nameof(CurrentDomain_UnhandledException));
                }
                else
                {
                    // The type description tells null event args apart from a null exception
                    // object, since neither can be cast to Exception.
                    string typeName = "totally unknown";
                    if (e == null)
                        typeName = "null event args";
                    else if (e.ExceptionObject == null)
                        typeName = "null ExceptionObject";
                    else
                        typeName = e?.ExceptionObject?.GetType()?.FullName ?? "null type";
                    ExceptionHandler_Minimal.LogSafely(new Exception($"Unhandled exception of type: {typeName}"), nameof(CurrentDomain_UnhandledException));
                }
            }
        }
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // WinForms thread exceptions go straight to the minimal logger, bypassing the full
            // handler.
            ExceptionHandler_Minimal.LogSafely(e?.Exception, nameof(Application_ThreadException));
        }
    }
}

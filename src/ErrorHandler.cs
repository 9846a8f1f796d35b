/*
 * Sends every exception from the UI thread event and the app-domain unhandled event into one
 * Handle method, which picks a reaction by exception type. Cancellations are only logged at Info
 * level. A MessageException shows its plain message in a message box. Any other exception is
 * logged as an error and shown in ErrorMessageForm, with a message box holding the full exception
 * text if that form fails. A static flag makes Handle ignore exceptions raised while it is already
 * running. RegisterToExceptionEvents must be called once for the two handlers to receive anything.
 */
using log4net;
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace MiteFen
{
    class UnexpectedException : ApplicationException
    {
        public UnexpectedException(string message)
            : base(message)
        { }
        /// <summary>
        /// The message is a format string with obj as {0}, so it must not reference placeholders
        /// beyond the arguments given.
        /// </summary>
        public UnexpectedException(string message, object obj)
            : base(String.Format(message, obj))
        { }
        public UnexpectedException(string message, object obj, object obj2)
            : base(String.Format(message, obj, obj2))
        { }
    }

    class MessageException : UnexpectedException
    {
        /// <summary>
        /// Null when built with the single-argument constructor, in which case Handle falls back to
        /// GL.ExcelWindow as the dialog owner.
        /// </summary>
        public IWin32Window Owner { get; private set; }

        public MessageException(string message)
            : base(message)
        { }

        public MessageException(string message, IWin32Window owner)
            : base(message)
        {
            this.Owner = owner;
        }
    }

    class UserCancelException : ApplicationException
    {
        public UserCancelException() : base() { }
    }

    static class ErrorHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set for the whole of Handle and cleared in its finally block, so a second exception
        /// raised meanwhile (for example while a dialog is open) is dropped rather than stacking
        /// dialogs.
        /// </summary>
        private static bool _handlingUnhandledException;

        public static void RegisterToExceptionEvents()
        {
            Application.ThreadException += new ThreadExceptionEventHandler(ApplicationThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomainUnhandledException);
        }

        public static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ErrorHandler.Handle((Exception)e.ExceptionObject);
        }

        public static void ApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ErrorHandler.Handle(e.Exception);
        }

        public static void Handle(Exception ex)
        {
            if (_handlingUnhandledException)
                return;

            try
            {
                _handlingUnhandledException = true;

                // Both the custom and the framework cancellation count as a deliberate stop: no
                // dialog is shown.
                if (ex is UserCancelException || ex is OperationCanceledException)
                {
                    log.Info("OperationCanceledException");
                    return;
                }

                MessageException me = ex as MessageException;
                if (me != null)
                {
                    log.InfoFormat("MessageException: {0}", ex.Message);
                    MessageBox.Show(me.Owner ?? GL.ExcelWindow, ex.Message, "Lormevia Explorer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // unexpected
                log.Error("UnexpectedException", ex);
                // If building or showing the error form throws, ex.ToString() is shown instead, so
                // the stack trace still reaches the user.
                try
                {
                    ErrorMessageForm eForm = new ErrorMessageForm(ex);
                    eForm.ShowDialog(GL.ExcelWindow);
                }
                catch
                {
                    MessageBox.Show(GL.ExcelWindow, ex.ToString(), "Lormevia Explorer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                _handlingUnhandledException = false;
            }
        }
    }
}

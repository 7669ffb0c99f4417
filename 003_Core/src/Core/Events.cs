/*
 * Declares the shared callback delegate types and routes error messages, dialogs and wait masks to
 * the user interface. Error text goes either to OnShowErrorMsg subscribers, and is dropped when
 * there are none, or through the Dialogs implementation after being logged. Dialogs must be
 * assigned before any Raise method runs, since each calls it directly.
 */
using System;

namespace Core
{
    public static class Events
    {
        public delegate void EmptyDelegate();
        public delegate void DialogResultDelegate(DialogResultType result, object value);
        public delegate void ModifyDelegate(bool error);
        public delegate void ModifyObjDelegate(bool error, object obj);

        public delegate void ErrorDelegate(string msg, DialogResultDelegate callback);

        public delegate void Obj(Object obj);
        public delegate void Obj2(Object obj1, Object obj2);

        public static IDialogs Dialogs;
        public static event ErrorDelegate OnShowErrorMsg;

        public static void ShowErrorMsg(string ex)
        {
            OnShowErrorMsg?.Invoke(ex, null);
        }

        public static void ShowErrorMsg(string ex, DialogResultDelegate callback)
        {
            OnShowErrorMsg?.Invoke(ex, callback);
        }

        public static void RaiseOnCancel()
        {
            // The running server exchange is cancelled before the wait mask is closed.
            Core.ServerIO.ServerExchange.Cancel();
            Dialogs.CloseWaitMask();
        }

        public static void RaiseOnStopWait()
        {
            Dialogs.CloseWaitMask();
        }

        public static void RaiseOnStartWait()
        {
            Dialogs.ShowWaitMask(Language.Dialogs.WaitMask.Exchange);
        }


        public static void RaiseOnStartWait(string msg)
        {
            Dialogs.ShowWaitMask(msg);
        }



        public static void RaisOnError(string msg)
        {
            RaisOnError(msg, null);
        }

        public static void RaisOnError(string msg, DialogResultDelegate dialogResultCallback)
        {
            // Logging before the dialog puts every error raised this way into the log.
            Logger.Write(LogLevel.ERROR, msg);
            Dialogs.ShowDialog(DialogType.Error, msg, dialogResultCallback);
        }

        public static void RaisOnDialog(Object msg,DialogType typ)
        {
            RaisOnDialog(msg,typ,null);
        }

        public static void RaisOnDialog(Object msg, DialogType typ, Events.DialogResultDelegate dialogResultCallback)
        {
            Dialogs.ShowDialog(typ, msg, dialogResultCallback);
        }


    }
}

/*
 * Runs Sandbox.Contain on an exe in the background, then on the UI thread shows its message or, if
 * access was denied, offers an elevated restart. The instance lock is released before relaunching
 * and taken back if the relaunch fails.
 */
using System;
using System.Windows;
using System.Windows.Threading;
namespace JalsaNex
{
    // Общий сценарий «Контейнер запуска» для любого маркера: поместить exe в контейнер,
    // при нехватке прав предложить перезапустить от имени администратора.
    internal static class ContainFlow
    {
        public static void Run(DispatcherObject page, Window owner, string exe, Action? after)
        {
            Async.Run(() =>
            {
                var msg = Sandbox.Contain(exe, out var denied);
                // The out flag cannot leave the lambda, so it travels with the message in a tuple.
                return Tuple.Create(msg, denied);
            }, page, r =>
            {
                if (r.Item2)
                {
                    if (Dialogs.Confirm(owner, "Нужны права администратора", r.Item1 + "\n\n" + Lang.T("Перезапустить программу от имени администратора и повторить?"), "Перезапустить", false))
                    {
                        App.ReleaseInstanceLock();
                        if (Ops.RelaunchElevated()) Application.Current.Shutdown();
                        else { App.ReacquireInstanceLock(); Dialogs.Info(owner, "Контейнер", Lang.T("Перезапустить не удалось — запустите программу от имени администратора вручную.")); }
                    }
                }
                else Dialogs.Info(owner, "Контейнер", r.Item1);
                // Runs on the success path and in the error handler.
                after?.Invoke();
            }, err => { Dialogs.Info(owner, "Контейнер", Lang.T("Не удалось: ") + err); after?.Invoke(); });
        }
    }
}

using System.Diagnostics;

namespace JalsaNex;

internal static partial class Updater
{
    /// <summary>
    /// Перезапуск (смена языка, проверенное обновление): Mutex уходит ДО запуска копии,
    /// иначе она ловила бы наш же Mutex и молча выходила.
    /// </summary>
    public static void RelaunchSelf()
    {
        App.ReleaseInstanceLock();
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        }
        catch (Exception e)
        {
            App.ReacquireInstanceLock();
            Diag.Error("перезапуск", e);
        }
    }
}

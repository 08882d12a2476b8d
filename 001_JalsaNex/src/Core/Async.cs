using System;
using System.Threading.Tasks;
using System.Windows.Threading;
namespace JalsaNex
{
    // Выполняет тяжёлую работу в фоне и возвращает результат в поток UI.
    internal static class Async
    {
        public static void Run<T>(Func<T> work, DispatcherObject ui, Action<T> done, Action<string> fail)
        {
            // Фон возвращает результат или пробрасывает ошибку через Task,
            // а возврат в UI выполняется через Dispatcher.Invoke.
            Task.Run(work).ContinueWith(t =>
            {
                // Result on a faulted task throws; it is read only when no exception is set.
                var ex = t.Exception;
                ui.Dispatcher.Invoke(() =>
                {
                    if (ex != null) fail(Root(ex));
                    else done(t.Result);
                });
            });
        }

        private static string Root(Exception ex)
        {
            // Flatten collapses nested aggregates, then the loop takes the innermost cause for the
            // message.
            if (ex is AggregateException ae && ae.Flatten().InnerException != null) ex = ae.Flatten().InnerException!;
            while (ex.InnerException != null) ex = ex.InnerException!;
            return ex.Message;
        }
    }
}

/*
 * StartNew overloads that run an action through a TaskFactory after setting the running thread's
 * UI culture, so culture-sensitive resource lookups inside the action use that culture. Each
 * overload matches a TaskFactory.StartNew signature and passes its options, token and scheduler
 * through unchanged.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Devices
{
    internal static class TaskFactoryExtensions
    {
        public static Task StartNew(this TaskFactory taskFactory, Action action, CultureInfo uiCulture)
        {
            return taskFactory.StartNew(() =>
                {
                    // The culture is set on whichever thread runs the task and is not restored
                    // afterwards, so that thread keeps it for any later work.
                    Thread.CurrentThread.CurrentUICulture = uiCulture;
                    action();
                });
        }

        public static Task StartNew(this TaskFactory taskFactory, Action action, TaskCreationOptions creationOptions, CultureInfo uiCulture)
        {
            return taskFactory.StartNew(() =>
                {
                    Thread.CurrentThread.CurrentUICulture = uiCulture;
                    action();
                }, creationOptions);
        }

        public static Task StartNew(this TaskFactory taskFactory, Action action, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler, CultureInfo uiCulture)
        {
            return taskFactory.StartNew(() =>
                {
                    Thread.CurrentThread.CurrentUICulture = uiCulture;
                    action();
                }, cancellationToken, creationOptions, scheduler);
        }
    }
}

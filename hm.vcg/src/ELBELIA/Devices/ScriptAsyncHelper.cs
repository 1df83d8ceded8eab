namespace ELBELIA.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using ELBELIA.Devices.Scripting;

    /// <summary>
    /// Runs the device commands a script calls and blocks the script thread until they finish.
    /// </summary>
    internal static class ScriptAsyncHelper
    {
        private static readonly TaskFactory Factory = new(
            CancellationToken.None,
            TaskCreationOptions.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);

        public static T ToSynchronous<T>(Func<Task<T>> command)
        {
            // The culture is captured on the script thread so the command formats values with it.
            var culture = CultureInfo.CurrentCulture;
            var cultureUi = CultureInfo.CurrentUICulture;

            // The command runs on the default scheduler so that blocking here cannot deadlock on a
            // single-threaded synchronization context; a stopped script cancels it.
            return Factory.StartNew(
                    () =>
                    {
                        CultureInfo.CurrentCulture = culture;
                        CultureInfo.CurrentUICulture = cultureUi;

                        return command();
                    },
                    ScriptGlobals.CancellationToken).Unwrap().ConfigureAwait(false)
                .GetAwaiter().GetResult();
        }

        public static void ToSynchronous(Func<Task> command)
        {
            ToSynchronous(async () =>
            {
                await command().ConfigureAwait(false);
                return true;
            });
        }

        public static void ToSynchronous(IEnumerable<Func<Task>> commands)
        {
            ToSynchronous(() => Task.WhenAll(commands.Select(c => c())));
        }
    }
}

/*
 * Base application that sends every UI call through an injected dispatcher, in blocking,
 * fire-and-forget and task-returning forms. Info is built from the assembly of
 * DispatcherApplication itself, while Description reads the attribute from the concrete subclass's
 * assembly.
 */
using System;
using System.Reflection;
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;


namespace ELBELIA.Alta
{
    public abstract class DispatcherApplication : IApplication, IApplicationPlatformProvider
    {
        private readonly IAsyncDispatcher _dispatcher;

        protected DispatcherApplication(IAppServiceContainer container, IAsyncDispatcher dispatcher)
        {
            Ioc = container;
            _dispatcher = dispatcher;

            Info = new AssemblyInformation(typeof(DispatcherApplication));
        }
        public string ApplicationName => Info.Title;
        public string Description => GetType().Assembly.GetCustomAttribute<System.Reflection.AssemblyDescriptionAttribute>()?.Description;
        public IAssemblyInfo Info { get; }
        public IAppServiceContainer Ioc { get; }
        public bool IsMainThread => _dispatcher.CheckAccess();
        public ILogger Logger => null;
        public ApplicationPlatform Platform => ApplicationPlatform.Wpf;

        public void BeginInvokeOnUI(Action action) => _dispatcher.BeginInvoke(action);
        public void InvokeOnUI(Action action) => _dispatcher.Invoke(action);
        /// <summary>
        /// The plain action is wrapped in a Func&lt;Task&gt; that returns a completed task, so it
        /// goes through the same Invoke path as the awaitable overloads.
        /// </summary>
        public Task InvokeOnUIAsync(Action action) => _dispatcher.Invoke(() => { action(); return Task.CompletedTask; });
        public Task InvokeOnUIAsync(Func<Task> action) => _dispatcher.Invoke(action);
        public Task<T> InvokeOnUIAsync<T>(Func<Task<T>> action) => _dispatcher.Invoke(action);
        /// <summary>
        /// The result is wrapped with Task.FromResult, so the call goes through the
        /// Func&lt;Task&lt;T&gt;&gt; overload above.
        /// </summary>
        public Task<T> InvokeOnUIAsync<T>(Func<T> action) => InvokeOnUIAsync(() => Task.FromResult(action()));
    }
}

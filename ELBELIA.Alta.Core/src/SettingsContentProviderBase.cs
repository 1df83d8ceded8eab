/*
 * Base for settings pages that map a setting name to view content. The map is built once, on first
 * use, by running the subclass's ComposeSettingsContent through the dispatcher, then frozen into
 * an immutable dictionary that all later lookups read.
 */
using ELBELIA.Alta.Setup;
using DorneBex.Mvvm;
using DorneBex.Wpf.Views;
using System.Collections.Immutable;

namespace ELBELIA.Alta;

public abstract class SettingsContentProviderBase : ISettingsContentProvider
{
    private readonly IAsyncDispatcher _dispatcher;
    private readonly Lazy<ImmutableDictionary<string, object?>> _lazySettingsContent;

    protected SettingsContentProviderBase( IAsyncDispatcher dispatcher )
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException( nameof( dispatcher ) );

        _lazySettingsContent = new Lazy<ImmutableDictionary<string, object?>>( () =>
            _dispatcher.Invoke( () =>
            {
                ImmutableDictionary<string, object?>.Builder builder = ImmutableDictionary.CreateBuilder<string, object?>();
                // The returned builder is ignored, so only entries added to the builder passed in
                // are kept.
                ComposeSettingsContent( builder );
                return builder.ToImmutable();
            } ) );
    }

    protected ImmutableDictionary<string, object?> SettingsContent => _lazySettingsContent.Value;

    public object? GetContent( string settingName )
    {
        // An unknown name leaves content null, so GetContent returns null rather than throwing.
        _ = SettingsContent.TryGetValue( settingName, out object? content );
        return content;
    }

    protected abstract ImmutableDictionary<string, object?>.Builder ComposeSettingsContent( ImmutableDictionary<string, object?>.Builder builder );

    protected virtual object GetAppIconView( AppIcon icon ) => new AppIconView { Icon = icon, IconSize = 200 };
}

/*
 * Exposes one ConditionalActionAttachment as a settings panel, taking its name, image, settings
 * and info straight from the attachment. The only panel item is a ConditionalActionsMenuItem,
 * built the first time PanelItems is read and reused after that. The SettingsBuilder is made in
 * the constructor only to carry the view factory and view model locator into that item. Dispose
 * releases the item and drops the list.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace ELBELIA.ConditionalActionPlugin;

public class ConditionalActionSettingsProvider : ISettingPanelProvider
{
    private readonly ConditionalActionAttachment _attachment;
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ISettingsBuilder _builder;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Stays null until PanelItems is first read. Dispose sets it back to default, so a later read
    /// builds a fresh item.
    /// </summary>
    private IList<ISettingPanelItem>? _panelItems;


    public ConditionalActionSettingsProvider(ConditionalActionAttachment attachment, IAsyncDispatcher dispatcher, IApplicationSettingsProvider applicationSettingsProvider, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
    {
        _attachment = attachment ?? throw new ArgumentNullException(nameof(attachment));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // Only ViewFactory and ViewModelLocator are read from the builder, when the panel item is
        // created.
        _builder = new SettingsBuilder(this, viewFactory, viewModelLocator, applicationSettingsProvider, loggerFactory);
    }

    public string DisplayName => _attachment.DisplayName;

    public string ImagePath => _attachment.ImagePath;

    public ISettingsProvider? SettingsProvider => _attachment;

    public IInfoProvider? InfoProvider => _attachment;

    public IList<ISettingPanelItem>? PanelItems
    {
        get
        {
            // ??= builds the one-item list on the first call. Later calls return the same list and
            // the same item instance.
            return _attachment is null ? null : _panelItems ??= [new ConditionalActionsMenuItem(_attachment, _dispatcher, _builder.ViewFactory, _builder.ViewModelLocator, _loggerFactory)];
        }
    }

    /// <summary>
    /// The add and remove accessors discard handlers, so no subscriber is ever called from this
    /// provider.
    /// </summary>
    public event EventHandler<System.AsyncEventArgs>? SettingsChanged
    {
        add { }
        remove { }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only managed cleanup is done, so a finalizer call does nothing.
        if (!disposing) return;

        if (_panelItems is not null)
        {
            foreach (var item in _panelItems)
            {
                // The panel items are disposed here because this provider created them.
                item.Dispose();
            }

            _panelItems = default;
        }
    }
}

using ELBELIA.Alta.Setup;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// A base class for setting setup items that provide settings.
/// </summary>
public abstract class PersistableSettingsProviderItem : PersistableSetupItem, IPersistableSettingsProviderItem
{
    /// <summary>
    /// The builder supplies the view factory and locator to the base class and stays exposed for
    /// building settings.
    /// </summary>
    protected PersistableSettingsProviderItem(IPersistableSetupList parent, ISettingsBuilder builder, ILoggerFactory loggerFactory)
        : base(parent, builder.ViewFactory, builder.ViewModelLocator, loggerFactory) => Builder = builder;

    public ISettingsBuilder Builder { get; }
}

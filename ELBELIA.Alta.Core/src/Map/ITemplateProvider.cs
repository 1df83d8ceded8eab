/*
 * Exposes the current Template and raises TemplateChanged with TemplateChangedEventArgs.
 */
using ELBELIA.Alta.Storage.Map;
using System;

namespace ELBELIA.Alta.Map;

public interface ITemplateProvider
{
    Template Template { get; }

    event EventHandler<TemplateChangedEventArgs> TemplateChanged;
}

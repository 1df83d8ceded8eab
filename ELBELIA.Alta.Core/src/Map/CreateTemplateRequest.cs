/*
 * Bundles a navigation order, data source names and optional custom traits for creating a
 * template; only IsRepetitiveData can change after construction.
 */
using System.Collections.Generic;
using ELBELIA.Alta.Navigation;

namespace ELBELIA.Alta.Map;

public class CreateTemplateRequest
{
    public CreateTemplateRequest(NavigationOrder navigationOrder, IReadOnlyList<string> dataSources, IReadOnlyList<Trait>? customTraits)
    {
        this.NavigationOrder = navigationOrder;
        this.DataSources = dataSources;
        // The constructor stores all three arguments without checks, and custom traits may be
        // null.
        this.CustomTraits = customTraits;
    }

    public IReadOnlyList<Trait>? CustomTraits { get; }

    public IReadOnlyList<string> DataSources { get; }

    public bool IsRepetitiveData { get; set; }

    public NavigationOrder NavigationOrder { get; }
}

/*
 * Declares the application's own view contexts and offers one list that holds them together with
 * the library's shared contexts.
 */
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

public class MirusViewContext
{
    public static readonly ViewContext Harvest = new(nameof(Harvest));
    public static readonly ViewContext HarvestSetup = new(nameof(HarvestSetup));
    public static readonly ViewContext MainMenu = new(nameof(MainMenu));
    public static readonly ViewContext Maps = new(nameof(Maps));
    public static readonly ViewContext Setup = new(nameof(Setup));

    /// <summary>
    /// Each call builds a new list, with the three library contexts ahead of the five local ones.
    /// </summary>
    public static IEnumerable<ViewContext> GetAllContexts() => new List<ViewContext>
    {
        ViewContext.Any,
        ViewContext.Application,
        ViewContext.CleanOnMain,
        Harvest,
        Setup,
        Maps,
        MainMenu,
        HarvestSetup
    };
}

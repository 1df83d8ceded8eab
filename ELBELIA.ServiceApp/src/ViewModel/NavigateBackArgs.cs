namespace ELBELIA.ServiceApp.ViewModel;

/// <summary>Event arguments for <see cref="IPageViewModel.OnNavigateBack"/> event.</summary>
public class NavigateBackArgs
{
    #region Public Properties

    /// <summary>
    /// If <see langword="false"/>, navigation will proceed and the page will be removed from the history.<br/>
    /// If <see langword="true"/>, navigation is stopped.
    /// </summary>
    public bool Stop { get; set; }

    #endregion Public Properties
}

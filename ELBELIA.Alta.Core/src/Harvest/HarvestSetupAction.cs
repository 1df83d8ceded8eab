namespace ELBELIA.Alta.Harvest;
/// <summary>
/// A action for a setup view provider to respond to a request such as Next or Previous.
/// </summary>
public class HarvestSetupAction
{
    /// <summary>
    /// Gets or sets a value indicating whether the action has been handled and no additional actions should be taken.
    /// </summary>
    public bool Handled { get; set; }
}

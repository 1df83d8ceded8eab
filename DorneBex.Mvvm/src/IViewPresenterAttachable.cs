namespace DorneBex.Mvvm;

/// <summary>
/// For IViews that support attaching a ViewPresenter.
/// </summary>
public interface IViewPresenterAttachable
{
	/// <summary>
	/// Attach to a view presenter.
	/// </summary>
	/// <param name="viewPresenter"></param>
	void AttachViewPresenter(IViewPresenter viewPresenter);
}

using System.Windows;

using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views;

/// <summary>
/// An interface for a floating ten-key user control.
/// </summary>
public interface IFloatingTenKey
{
	/// <summary>
	/// Gets whether the pop-up is visible.
	/// </summary>
	bool IsVisible { get; }

	/// <summary>
	/// Gets and sets the <see cref="WindowState" /> of the pop-up.
	/// </summary>
	WindowState WindowState { get; set; }

	/// <summary>
	/// Gets the <see cref="TenKeyViewModel" />.
	/// </summary>
	TenKeyViewModel? ViewModel { get; }

	/// <summary>
	/// Brings this instance into view.
	/// </summary>
	void BringIntoView();

	/// <summary>
	/// Hides the pop-up indefinitely.
	/// </summary>
	void Hide();

	/// <summary>
	/// Raised when <see cref="IsVisible"/> has been changed.
	/// </summary>
	event DependencyPropertyChangedEventHandler? IsVisibleChanged;

	/// <summary>
	/// Shows the pop-up indefinitely.
	/// </summary>
	void Show();
}

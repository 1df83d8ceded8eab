/*
 * Wraps a screen change message as a navigation request: each lifecycle call and the view model
 * setter forward to the message through Control, and two requests are equal when their messages
 * are equal.
 */
using System.ComponentModel;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Mvvm;

public class ScreenRequest(ScreenChangeMessage message) : IEquatable<ScreenRequest>, IViewNavigationControl
{
	public IViewNavigationControl Control => Message;
	public bool IsReshow { get; set; }
	public ScreenChangeMessage Message { get; } = message;
	public ScreenRequestType Type => Message.Type;
	public bool Equals(ScreenRequest? other)
	{
		if (other is null) return false;
		if (ReferenceEquals(this, other)) return true;
		// Uses the static object.Equals, so two requests holding null messages also compare equal.
		return Equals(Message, other.Message);
	}

	public Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow) => Control.OnAppeared(viewHost, viewModel, isReshow);
	public Task OnDisappeared(IViewNavigation viewHost) => Control.OnDisappeared(viewHost);
	public Task OnDisappearing(IViewNavigation viewNavigation, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs) => Control.OnDisappearing(viewNavigation, viewModel, isReshow, cancelEventArgs);
	public Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow) => Control.OnAppearing(viewHost, viewModel, isReshow);
	/// <summary>
	/// Reads through the message's GetViewModel but writes through Control, and both reach the same
	/// message object.
	/// </summary>
	public IViewModel ViewModel { get => Message.GetViewModel(); set => Control.ViewModel = value; }
	public static bool operator ==(ScreenRequest? left, ScreenRequest? right) => Equals(left, right);
	public static bool operator !=(ScreenRequest? left, ScreenRequest? right) => !Equals(left, right);
	public override bool Equals(object? obj)
	{
		if (obj is null) return false;
		if (ReferenceEquals(this, obj)) return true;
		// The exact type check means a subclass instance never equals a base ScreenRequest, even
		// with the same message.
		if (obj.GetType() != GetType()) return false;
		return Equals((ScreenRequest)obj);
	}

	public override int GetHashCode() => Message?.GetHashCode() ?? 0;
}

/*
 * Named icon button view model with an observable sort order and optional sub-text, built with or
 * without a command. Both constructors require a logger factory and keep it for derived types.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using System.Windows.Input;

namespace ELBELIA.Alta.Plugins;

public partial class MainMenuButton : IconButtonViewModel
{
	public MainMenuButton(string name, ICommand command, ILoggerFactory loggerFactory) : base(command, loggerFactory)
	{
		Name = name;
		LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
	}

	public MainMenuButton(string name, ILoggerFactory loggerFactory) : base(loggerFactory)
	{
		Name = name;
		LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
	}

	public string Name { get; }

	protected ILoggerFactory LoggerFactory { get; }

	protected override bool CanClick()
	{
		// A busy button refuses clicks even when the base class would allow them.
		return !IsBusy && base.CanClick();
	}

	[ObservableProperty]
	private int _sortOrder;

	[ObservableProperty]
	private string? _subText;
}

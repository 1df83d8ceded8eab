/*
 * Supplies main menu buttons, raises ButtonsChanged with AsyncEventArgs, and is given the parent
 * menu in OnLoad.
 */
using ELBELIA.Alta.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.Plugins;

public interface IMainMenuButtonProvider : IDisposable
{
    IReadOnlyList<MainMenuButton> Buttons { get; }
 
    event EventHandler<AsyncEventArgs>? ButtonsChanged;

    Task OnLoad(IMainMenuViewModel parent);
}

/// <summary>
/// The parent menu, as providers see it, exposes only its main button list.
/// </summary>
public interface IMainMenuViewModel
{
    IReadOnlyList<MainMenuButton> MainButtons { get; }
}

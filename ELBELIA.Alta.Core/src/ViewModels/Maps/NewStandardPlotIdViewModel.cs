/*
 * A view model with only an empty parameterless constructor; it adds no state or behaviour to
 * ViewModelBase.
 */
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Gis;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.WebApi;
using DorneBex.WebApi.Shared;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Maps;

public sealed class NewStandardPlotIdViewModel : ViewModelBase
{
    public NewStandardPlotIdViewModel() { }
}

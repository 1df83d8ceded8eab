#pragma warning disable
#nullable enable
using System;
using DynamicData.Binding;
using System.Windows;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.ViewModels;

public sealed partial class QuadScreenViewModel
{
    public IObservable<GridLength> Quad1HeightObservable => this.WhenValueChanged(x => x.Quad1Height, notifyOnInitialValue: false)!;

    public IObservable<GridLength> Quad1WidthObservable => this.WhenValueChanged(x => x.Quad1Width, notifyOnInitialValue: false)!;

    public IObservable<GridLength> Quad2HeightObservable => this.WhenValueChanged(x => x.Quad2Height, notifyOnInitialValue: false)!;

    public IObservable<GridLength> Quad2WidthObservable => this.WhenValueChanged(x => x.Quad2Width, notifyOnInitialValue: false)!;

    public IObservable<GridLength> Quad3HeightObservable => this.WhenValueChanged(x => x.Quad3Height, notifyOnInitialValue: false)!;

    public IObservable<GridLength> Quad3WidthObservable => this.WhenValueChanged(x => x.Quad3Width, notifyOnInitialValue: false)!;

    public IObservable<GridLength> Quad4HeightObservable => this.WhenValueChanged(x => x.Quad4Height, notifyOnInitialValue: false)!;

    public IObservable<GridLength> Quad4WidthObservable => this.WhenValueChanged(x => x.Quad4Width, notifyOnInitialValue: false)!;

    public IObservable<GridLength> QuadBottomHeightObservable => this.WhenValueChanged(x => x.QuadBottomHeight, notifyOnInitialValue: false)!;

    public IObservable<GridLength> QuadLeftWidthObservable => this.WhenValueChanged(x => x.QuadLeftWidth, notifyOnInitialValue: false)!;

    public IObservable<GridLength> QuadRightWidthObservable => this.WhenValueChanged(x => x.QuadRightWidth, notifyOnInitialValue: false)!;

    public IObservable<GridLength> QuadTopHeightObservable => this.WhenValueChanged(x => x.QuadTopHeight, notifyOnInitialValue: false)!;

    public IObservable<bool> ShowSidebarsObservable => this.WhenValueChanged(x => x.ShowSidebars, notifyOnInitialValue: false)!;

    public IObservable<QuadViewViewModel> SelectedQuad1Observable => this.WhenValueChanged(x => x.SelectedQuad1, notifyOnInitialValue: false)!;

    public IObservable<QuadViewViewModel> SelectedQuad2Observable => this.WhenValueChanged(x => x.SelectedQuad2, notifyOnInitialValue: false)!;

    public IObservable<QuadViewViewModel> SelectedQuad3Observable => this.WhenValueChanged(x => x.SelectedQuad3, notifyOnInitialValue: false)!;

    public IObservable<QuadViewViewModel> SelectedQuad4Observable => this.WhenValueChanged(x => x.SelectedQuad4, notifyOnInitialValue: false)!;

    public IObservable<IView> Quad1ContentObservable => this.WhenValueChanged(x => x.Quad1Content, notifyOnInitialValue: false)!;

    public IObservable<IView> Quad2ContentObservable => this.WhenValueChanged(x => x.Quad2Content, notifyOnInitialValue: false)!;

    public IObservable<IView> Quad3ContentObservable => this.WhenValueChanged(x => x.Quad3Content, notifyOnInitialValue: false)!;

    public IObservable<IView> Quad4ContentObservable => this.WhenValueChanged(x => x.Quad4Content, notifyOnInitialValue: false)!;
}

/*
 * Code-behind for a user control whose constructor only loads its XAML content; it binds no view
 * model itself.
 */
using System.Windows;
using System.Windows.Controls;
using ELBELIA.Alta.ViewModels.Setup;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Views.Setup
{
    /// <summary>
    /// Interaction logic for MoistureCurveList.xaml
    /// </summary>
    public partial class MoistureCurveList : UserControl
    {
        public MoistureCurveList()
        {
            InitializeComponent();
        }
    }
}

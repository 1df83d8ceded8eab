/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

using DorneBex.Core;
using DorneBex.Wpf;

using ELBELIA.Alta.ViewModels.Setup;

namespace ELBELIA.Alta.Views.Setup
{
    public partial class SettingPanelListItem : UserControl
    {
        public SettingPanelListItem()
        {
            InitializeComponent();
        }
    }
}

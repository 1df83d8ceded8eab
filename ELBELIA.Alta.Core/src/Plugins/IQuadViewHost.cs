/*
 * Holds a four-quad layout with content and a selected quad view for each quad. Each quad has its
 * own height, and there are left and right widths, all as WPF GridLength values. Property-change
 * notification lets bindings follow layout and content changes. Content and selection have getters
 * only, so they change through SetQuadContent, either by view object or by name, with a target
 * quad index.
 */
using DorneBex.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace ELBELIA.Alta.Plugins
{
    public interface IQuadViewHost<out T> : IDisposable, INotifyPropertyChanged where T : IQuadView
    {
        /// <summary>
        /// Typed as IQuadView rather than T, so this list is not narrowed to the host's view type.
        /// </summary>
        IEnumerable<IQuadView> AvailableQuadViews { get; }

        IView Quad1Content { get; }

        GridLength Quad1Height { get; set; }

        IView Quad2Content { get; }

        GridLength Quad2Height { get; set; }

        IView Quad3Content { get; }

        GridLength Quad3Height { get; set; }

        IView Quad4Content { get; }

        GridLength Quad4Height { get; set; }

        GridLength QuadLeftWidth { get; set; }

        GridLength QuadRightWidth { get; set; }

        T SelectedQuad1 { get; }

        T SelectedQuad2 { get; }

        T SelectedQuad3 { get; }

        T SelectedQuad4 { get; }

        bool ShowSidebars { get; set; }

        /// <summary>
        /// The Boolean result tells the caller whether the content was set for that quad.
        /// </summary>
        Task<bool> SetQuadContent(IQuadView quadView, int quadIndex);

        Task<bool> SetQuadContent(string name, int quadIndex);
    }
}

/*
 * Stores a quad layout as text: per-quad height, width and mode, left and right widths, top and
 * bottom heights, and sidebar visibility. As a struct, its default value has every string null and
 * SidebarVisible false. Assigning it copies all fields.
 */
using System;

namespace ELBELIA.Alta.Plugins
{
    [Serializable]
    public struct QuadSetup
    {
        /// <summary>
        /// Sizes are strings here, while the host uses GridLength values, so a conversion step sits
        /// between stored and applied layouts.
        /// </summary>
        public string? Quad1Height;

        public string? Quad1Mode;

        public string? Quad2Height;

        public string? Quad2Mode;

        public string? Quad3Height;

        public string? Quad3Mode;

        public string? Quad4Height;

        public string? Quad4Mode;

        public string? QuadLeftWidth;

        public string? QuadRightWidth;

        public bool SidebarVisible;

        public string? Quad1Width;

        public string? Quad2Width;

        public string? Quad3Width;

        public string? Quad4Width;

        public string? QuadTopHeight;
        
        public string? QuadBottomHeight;
    }
}

/*
 * Supplies its quad views asynchronously and is called with a quad setup before that setup is
 * loaded, with a flag marking whether it is the default setup.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins
{
    public interface IQuadViewProvider : IDisposable
    {
        Task<IReadOnlyList<IQuadView>> GetQuadViews();

        Task OnPreviewLoadQuadSetup(QuadSetup quadSetup, bool isDefault);
    }
}

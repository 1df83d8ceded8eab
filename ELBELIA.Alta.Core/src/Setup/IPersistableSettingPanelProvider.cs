/*
 * Lets a setting panel provider report its state as a string and restore it asynchronously from
 * such a string.
 */
using System;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Setup
{
    public interface IPersistableSettingPanelProvider : ISettingPanelProvider, IDisposable
    {
        string GetPersistableState();

        Task RestoreState(string state);
    }
}

// Stand-in for WixToolset.Dtf.WindowsInstaller's ActionResult: the outcome of an installation action.
namespace WixToolset.Dtf.WindowsInstaller;

public enum ActionResult
{
    Success = 0,
    UserExit = 1,
    Failure = 2,
    NotExecuted = 4
}

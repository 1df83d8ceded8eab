/*
 * Blocks the calling thread for a number of milliseconds, exposed under both lowercase and
 * capitalized names.
 */
namespace ELBELIA.Devices.Scripting;

public static class ScriptUtilitiesModule
{
    public static void delay(int timeout)
    {
        Thread.Sleep(timeout);
    }

    public static void Delay(int timeout)
    {
        Thread.Sleep(timeout);
    }
}

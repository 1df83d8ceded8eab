namespace ELBELIA.Alta;

/// <summary>
/// Window message and device-change event codes from the Windows winuser.h and dbt.h headers.
/// </summary>
public static class Winuser
{
    public const int WM_DEVICECHANGE = 0x0219;

    public const int DBT_DEVICEARRIVAL = 0x8000;

    public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
}

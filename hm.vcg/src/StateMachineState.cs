namespace ELBELIA.Devices.VCG;

/// <summary>Values used in CAN Messages</summary>
public enum StateMachineState : byte
{
    /// <summary>Holding state when there are no current commands. On GrainGage 2, in the beltless Lab boards (26549) this is the STARTUP_INIT state, and this state will show when valid</summary>
    RESET = 0,

    /// <summary>This state is during startup.</summary>
    INIT1 = 1,

    /// <summary>Communicating with peripherals during Init.</summary>
    INIT2 = 2,

    /// <summary>Idle state meaning status</summary>
    IDLE = 3,

    /// <summary>Obsolete</summary>
    GLEAN = 4,

    /// <summary>Obsolete</summary>
    GLEAN2 = 5,

    /// <summary>Obsolete</summary>
    GLEAN3 = 6,

    /// <summary>Start of a Strip</summary>
    STRIPSTART = 10,

    /// <summary>Start of a Plot</summary>
    PLOTSTART = 11,

    /// <summary>Start of a Cycle</summary>
    CYCLESTART = 12,

    /// <summary>Auxilliary Close state</summary>
    AUXCLOSE = 13,

    /// <summary>Obsolete</summary>
    SUBSAMPSTART = 14,

    /// <summary>Obsolete</summary>
    CYCLE1 = 15,

    /// <summary>Obsolete</summary>
    CYCLE2 = 16,

    /// <summary>Obsolete</summary>
    CYCLE3 = 17,

    /// <summary>Obsolete</summary>
    CYCLE4 = 18,

    /// <summary>Obsolete</summary>
    CYCLE5 = 19,

    /// <summary>Filling Chamber</summary>
    MEASURE1 = 20,

    /// <summary>Obsolete</summary>
    SUBSAMPLOCKED = 21,

    /// <summary>Obsolete</summary>
    SUBSAMPEVAC = 22,

    /// <summary>Obsolete</summary>
    SUBSAMPEVAC_WAIT = 23,

    /// <summary>Obsolete</summary>
    SUBSAMPDONE = 24,

    /// <summary>Obsolete</summary>
    EVACLOCKED = 25,

    /// <summary>Evacuating Chamber</summary>
    EVAC = 26,

    /// <summary>Completing Cycle</summary>
    CYCLEDONE = 27,

    /// <summary>Obsolete</summary>
    AUX_OPEN = 28,

    /// <summary>Completing Plot</summary>
    PLOTDONE = 30,

    /// <summary>Starting Tare check</summary>
    TARECHECK = 31,

    /// <summary>Closing Gates to perform Tare Check</summary>
    TAREHALT = 32,

    /// <summary>Starting tare check evacuation</summary>
    TAREEVACSTART = 33,

    /// <summary>Evacuating before performing tare check</summary>
    TAREEVAC = 34,

    /// <summary>Tare check Evacuation done</summary>
    TAREEVACDONE = 35,

    /// <summary>Tare check done</summary>
    TARECHECKDONE = 36,

    /// <summary>Obsolete</summary>
    AUX_OPEN2 = 37,

    /// <summary>Starting manual Tare</summary>
    TARE_START = 40,

    /// <summary>Opening evacuation gate in preparation for manual Tare</summary>
    TARE_EVAC_OPEN = 41,

    /// <summary>Manual Tare Evacuation</summary>
    TARE_EVAC = 42,

    /// <summary>Obsolete</summary>
    TARE_CLOSE = 43,

    /// <summary>Obsolete</summary>
    TARE_LOWER = 44,

    /// <summary>Obsolete</summary>
    TARE_SETTLE = 45,

    /// <summary>Obsolete</summary>
    TARE_MEASURE = 46,

    /// <summary>Obsolete</summary>
    TARE_UPDATE = 47,

    /// <summary>Done with tare</summary>
    TARE_DONE = 48,

    /// <summary>Obsolete</summary>
    TARE_DONE2 = 49,

    /// <summary>Obsolete</summary>
    CAL_PW1 = 50,

    /// <summary>Obsolete</summary>
    CAL_TW1 = 51,

    /// <summary>Obsolete</summary>
    CAL_ACC = 52,

    /// <summary>Obsolete</summary>
    CAL_MSTV = 53,

    /// <summary>Performing a Tare quality check level 1</summary>
    MANUAL_TARECHECK_START = 60,

    /// <summary>Closing gates/preparing to perform a tare quality check</summary>
    MANUAL_TARECHECK_CLOSE = 61,

    /// <summary>Settling before performing a Tare quality check</summary>
    MANUAL_TARECHECK_SETTLE = 62,

    /// <summary>Performing the Tare quailty check</summary>
    MANUAL_TARECHECK_MEASURE = 63,
}

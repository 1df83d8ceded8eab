/*
 * Callback signature that the timer factories accept, taking a TimerEventArgs argument.
 */
namespace DorneBex.Core.Timers;

public delegate void TimerCallback(TimerEventArgs e);

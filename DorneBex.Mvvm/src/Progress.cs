/*
 * An immutable progress value built through static factories that clamp it to 0–100. The private
 * constructor is the only place a negative value can be passed, and a negative value marks the
 * progress as indeterminate.
 */
using System;

namespace DorneBex.Mvvm;

public class Progress
{
    private Progress(int? progress)
    {
        ProgressPercentage = progress ?? 0;
        // Only the Indeterminate instance passes a negative value, so it alone has IsIndeterminate
        // true and a ProgressPercentage of -1.
        IsIndeterminate = (progress ?? 0) < 0;
    }

    public static Progress Complete { get; } = new(100);

    public bool IsIndeterminate { get; }

    public static Progress Indeterminate { get; } = new(-1);

    public static Progress None { get; } = new(0);

    public int ProgressPercentage { get; }

    public static Progress Determinate(int percentage)
    {
        return FromPercentage(percentage);
    }

    public static Progress FromPercentage(int percentage)
    {
        return new Progress(Math.Min(Math.Max(0, percentage), 100));
    }

    public static Progress FromPercentage(double percentage)
    {
        // The cast truncates toward zero before clamping, so 99.9 becomes 99 and -3.5 becomes 0.
        return new Progress(Math.Min(Math.Max(0, (int)percentage), 100));
    }

    public static Progress FromRatio(int completed, int total)
    {
        // The double cast avoids integer division: 3 completed of 8 gives 0.375, which becomes 37%
        // after truncation in FromRatio(double).
        return FromRatio((double)completed / total);
    }

    public static Progress FromRatio(double ratio)
    {
        return FromPercentage((int)(ratio * 100));
    }

    public override string ToString()
    {
        return IsIndeterminate ? "Indeterminate" : $"{ProgressPercentage}%";
    }
}

/*
 * Animation choices for display; Auto is zero, so it is the default value.
 */
namespace DorneBex.Mvvm;

public enum AnimationType
{
    Auto = 0,
    None = 1,
    SlideIn = 2,
    SlideUp = 3,
    FadeIn = 4
}

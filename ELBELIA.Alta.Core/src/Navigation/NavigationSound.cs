/*
 * The four sounds that INavigationSoundPlayer.Play accepts.
 */
namespace ELBELIA.Alta.Navigation;

public enum NavigationSound
{
    Forward,

    Backward,

    ChangeDirection,

    End
}

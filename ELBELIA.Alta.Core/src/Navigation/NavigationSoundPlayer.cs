/*
 * Plays system sounds for navigation events unless Disable is set, mapping each NavigationSound to
 * a beep or to exclamation sounds.
 */
using System.Media;
using System.Threading;
using DorneBex.Core;

namespace ELBELIA.Alta.Navigation;

[Injectable(InjectAs.Singleton)]
[Injectable<INavigationSoundPlayer>(InjectAs.ForwardSingleton)]
public class NavigationSoundPlayer : INavigationSoundPlayer
{
    public bool Disable { get; set; }

    public void Play(NavigationSound sound)
    {
        if (Disable)
        {
            return;
        }

        // Backward and any value not listed share the Forward beep; only ChangeDirection and End
        // use the exclamation sound.
        switch (sound)
        {
            case NavigationSound.Forward:
                PlayForward();
                break;
            case NavigationSound.Backward:
                PlayForward();
                break;
            case NavigationSound.ChangeDirection:
                PlayChangeDirection();
                break;
            case NavigationSound.End:
                PlayEnd();
                break;
            default:
                PlayForward();
                break;
        }
    }

    private static void PlayChangeDirection()
    {
        SystemSounds.Exclamation.Play();
    }

    /// <summary>
    /// Plays three exclamations 150 ms apart; Thread.Sleep runs after each one, including the last,
    /// so the calling thread is blocked for about 450 ms.
    /// </summary>
    private static void PlayEnd()
    {
        for (int i = 0; i < 3; i++)
        {
            SystemSounds.Exclamation.Play();
            Thread.Sleep(150);
        }
    }

    private static void PlayForward()
    {
        SystemSounds.Beep.Play();
    }
}

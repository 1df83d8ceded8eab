/*
 * Plays a NavigationSound and has a settable flag named Disable.
 */
namespace ELBELIA.Alta.Navigation;

public interface INavigationSoundPlayer
{
    bool Disable { get; set; }

    void Play(NavigationSound sound);
}

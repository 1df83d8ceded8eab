/*
 * Names three wedge actions: None is explicitly 0 and is the default, Auto is 1 and Manual is 2.
 */
namespace ELBELIA.Alta.Plugins
{
    public enum WedgeAction
    {
        None = 0,
        Auto,
        Manual
    }

}

/*
 * The playback states a player reports: not ready yet, playing, or paused.
 */
namespace FormsVideoLibrary
{
    public enum VideoStatus
    {
        NotReady,

        Playing,

        Paused

    }
}

/*
 * Two playback states: playing or stopped.
 */
namespace Windows_Receiver_Test.Model
{
    public enum PlaybackState
    {
        Play,
        Stop
    }
}

/*
 * Two trigger kinds: a message or a timer.
 */
namespace BPM.NET.Activities
{
    public enum TriggerType
    {
        Message,
        Timer
    }
}

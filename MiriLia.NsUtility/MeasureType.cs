// Kind of a measurement; the names used by the several callers for one kind share its value.
namespace MiriLia.NsUtility
{
    public enum MeasureType
    {
        UNDEFINED = 0,
        Unknown = UNDEFINED,
        BACKGROUND = 1,
        IB = BACKGROUND,
        Background = BACKGROUND,
        SPECIFIC_EMITTENT = 2,
        EM = SPECIFIC_EMITTENT,
        Source = SPECIFIC_EMITTENT,
        Impulse = SPECIFIC_EMITTENT,
        REJECTED_INTERVAL = 3,
        IR = REJECTED_INTERVAL,
        Receive = REJECTED_INTERVAL,
        Receiving = REJECTED_INTERVAL,
        REVERBERATION_TIME = 4,
        VM = REVERBERATION_TIME,
        Reverberation = REVERBERATION_TIME,
        ImpulseResponse = 5
    }
}

// Kind of spectrum of a measure (names stored as text in the measure documents) or of a partition.
namespace MiriLia.NsUtility
{
    public enum SpectreType
    {
        GENERIC,
        FFT,
        CPBFFT,
        Octave,
        Third
    }
}

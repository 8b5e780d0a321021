// The spectra SpettriMedi computes over a range: minimum, maximum, energy mean, mean inside the range.
namespace MiriLia.NsUtility
{
    public enum SpettriMediEnum
    {
        Minimo,
        Massimo,
        Media,
        MediaInterna
    }
}

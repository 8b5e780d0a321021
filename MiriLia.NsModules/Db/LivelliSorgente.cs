/*
 * LivelliSorgente lists the values reported for a source. Each member is tagged with exactly one
 * TypeLivelliSorgente value that gives the kind of data it holds: Double, Date, Int, TimeSpan or
 * DoubleArray. Code that reads the attribute can use it to pick how to handle each level.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
namespace MiriLia.NsModules.Db
{
    public enum LivelliSorgente
    {
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        Leq,
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        Max,
        [TypeLivelliSorgente(TypeLivelliSorgente.Date)]
        TimeMax,
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        Min,
        [TypeLivelliSorgente(TypeLivelliSorgente.Date)]
        TimeMin,
        [TypeLivelliSorgente(TypeLivelliSorgente.Int)]
        Ripetizioni,
        [TypeLivelliSorgente(TypeLivelliSorgente.TimeSpan)]
        Durata,
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        Sel,
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        LeqSpalmato,
        [TypeLivelliSorgente(TypeLivelliSorgente.Double)]
        SelSpalmato,
        [TypeLivelliSorgente(TypeLivelliSorgente.Int)]
        NumCampioni,
        [TypeLivelliSorgente(TypeLivelliSorgente.TimeSpan)]
        DurataAttivazione,
        /// <summary>
        /// Percentili is the only member tagged DoubleArray.
        /// </summary>
        [TypeLivelliSorgente(TypeLivelliSorgente.DoubleArray)]
        Percentili,
    }
    public enum TypeLivelliSorgente
    {
        Date,
        TimeSpan,
        Double,
        Int,
        DoubleArray
    }
}

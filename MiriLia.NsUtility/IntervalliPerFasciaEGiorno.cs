// One piece of an interval inside a time band on one day: the piece, the band's name and the day.
namespace MiriLia.NsUtility
{
    public class IntervalliPerFasciaEGiorno
    {
        public IntervalloDateTime Intervallo { get; set; }
        public string FasciaOrariaName { get; set; } = string.Empty;
        public DateTime Date { get; set; }
    }
}

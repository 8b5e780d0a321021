// A daily time band (e.g. day 06:00-22:00, night 22:00-06:00) of a standard, with its start and end time of day.
namespace MiriLia.NsUtility
{
    public class FasciaOraria
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>Time of day the band opens.</summary>
        public TimeSpan Inizio { get; set; }

        /// <summary>Time of day the band closes; not after Inizio means the band crosses midnight.</summary>
        public TimeSpan Fine { get; set; }

        /// <summary>dB added to the band's level for Lden (e.g. +5 evening, +10 night).</summary>
        public double LdenModifier { get; set; }

        private TimeSpan Durata => Fine > Inizio ? Fine - Inizio : Fine - Inizio + TimeSpan.FromDays(1);

        /// <summary>
        /// Start of the band of dt's day: for a band crossing midnight, an instant before its end
        /// belongs to the band opened the day before.
        /// </summary>
        public DateTime DayStart(DateTime dt)
        {
            DateTime start = DateTime.SpecifyKind(dt.Date + Inizio, dt.Kind);
            if (Fine <= Inizio && dt.TimeOfDay < Fine)
            {
                start = start.AddDays(-1);
            }
            return start;
        }

        /// <summary>End of the band of dt's day (see DayStart).</summary>
        public DateTime DayEnd(DateTime dt)
        {
            return DayStart(dt) + Durata;
        }

        /// <summary>True when dt lies inside the band (start included, end excluded).</summary>
        private bool Contiene(DateTime dt)
        {
            return DayStart(dt) <= dt && dt < DayEnd(dt);
        }

        /// <summary>
        /// Cuts the interval down to the band, one piece per day the band opens on; Date is the day
        /// the band opens. With escludiVuoti, pieces of no length are dropped.
        /// </summary>
        public List<IntervalliPerFasciaEGiorno> Maschera(IntervalloDateTime intervallo, bool escludiVuoti)
        {
            List<IntervalliPerFasciaEGiorno> ret = new List<IntervalliPerFasciaEGiorno>();
            DateTime start = DayStart(intervallo.Start);
            while (start < intervallo.End)
            {
                DateTime end = start + Durata;
                IntervalloDateTime piece = new IntervalloDateTime(start > intervallo.Start ? start : intervallo.Start, end < intervallo.End ? end : intervallo.End);
                if (piece.End > piece.Start || (!escludiVuoti && piece.End == piece.Start))
                {
                    ret.Add(new IntervalliPerFasciaEGiorno { Intervallo = piece, FasciaOrariaName = Name, Date = start.Date });
                }
                start = start.AddDays(1);
            }
            return ret;
        }

        /// <summary>The band of the list holding dt, or null when none (or no list).</summary>
        public static FasciaOraria GetFasciaOraria(DateTime dt, List<FasciaOraria> fasce)
        {
            return fasce?.FirstOrDefault(f => f != null && f.Contiene(dt));
        }

        /// <summary>The length of durata units of timeUnit.</summary>
        public static TimeSpan GetTimeSpanPerDurata(int durata, TimeUnit timeUnit)
        {
            return timeUnit switch
            {
                TimeUnit.Seconds => TimeSpan.FromSeconds(durata),
                TimeUnit.Minutes => TimeSpan.FromMinutes(durata),
                TimeUnit.Hours => TimeSpan.FromHours(durata),
                _ => TimeSpan.FromDays(durata),
            };
        }
    }
}

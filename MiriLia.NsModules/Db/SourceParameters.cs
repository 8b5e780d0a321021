/*
 * Stores the settings for one source: the time windows to scan, absolute or relative activation
 * and deactivation thresholds, duration filter, pre- and post-trigger and related flags. The main
 * constructor fills FiltroTime from a single selected interval, from a date range, or from a daily
 * time band cut into per-day windows, with masks removed. The copy constructor copies value
 * properties by reflection and rebuilds FiltroTime interval by interval. Equality compares every
 * public property by reflection.
 */
using MiriLia.NsUtility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace MiriLia.NsModules.Db
{

    public class SourceParameters
    {
        public SourceParameters()
        {
        }

        /// <summary>
        /// A non-null selected interval becomes the only window, and the band, dates, measure
        /// interval and masks are ignored; otherwise SetFiltroTime derives the windows.
        /// </summary>
        public SourceParameters(FasciaOraria fascia, DateTime dateStart, DateTime dateEnd, IntervalloDateTime intervalloMisura, List<IntervalloDateTime> maschere, IntervalloDateTime _intervalloSelezionato)
        {
            if (_intervalloSelezionato == null)
            {
                SetFiltroTime(fascia, dateStart, dateEnd, intervalloMisura, maschere);
                return;
            }
            FiltroTime = new List<IntervalloDateTime>() { _intervalloSelezionato };

        }

        /// <summary>
        /// With a null source every property keeps its initializer default.
        /// </summary>
        public SourceParameters(SourceParameters? src)
        {
            if (src != null)
            {
                //copia solo valori tipo
                foreach (PropertyInfo pi in GetType().GetProperties())
                {
                    // Only properties that ObjectExtensions.IsPrimitive accepts, or enums, are
                    // copied here; the reference-typed ones are assigned below.
                    if (ObjectExtensions.IsPrimitive(pi.PropertyType) || pi.PropertyType.IsEnum)
                    {
                        pi.SetValue(this, pi.GetValue(src));
                    }
                }
                FiltroDurata = src.FiltroDurata;
                // SoglieAttivazione gets its own copy, while MisureDisponibili is assigned the
                // source's dictionary itself and stays the default empty one when the source's is
                // null.
                SoglieAttivazione = src.SoglieAttivazione?.Copy();
                MisuraPrincipale = src.MisuraPrincipale;
                if (src.MisureDisponibili != null)
                    MisureDisponibili = src.MisureDisponibili;
                // Each interval is recreated with Start, End and Id so that changing a copy's
                // windows leaves the source untouched.
                FiltroTime = src.FiltroTime.Select(ft => new IntervalloDateTime() { Start = ft.Start, End = ft.End, Id = ft.Id }).ToList();
            }
        }

        public List<IntervalloDateTime> FiltroTime { get; set; } = new();

        /// <summary>
        /// JsonIgnore keeps this and the other marked properties out of JSON; the ForTest variants
        /// are serialized instead.
        /// </summary>
        [JsonIgnore]
        public string? SorgenteName { get; set; }

        [JsonIgnore]
        public Intervallo<double>? SoglieAttivazione { get; set; }

        public Intervallo<double>? SoglieAttivazioneForTest { get; set; }

        public double SogliaAttivazione { get; set; }

        public double SogliaDisattivazione { get; set; }

        public double SogliaAttivazioneRelativa { get; set; }

        public double SogliaDisattivazioneRelativa { get; set; }

        public TimeSpan FiltroDurata { get; set; }

        public TimeSpan PreTrigger { get; set; }

        public TimeSpan PostTrigger { get; set; }

        public string? MisuraPrincipale { get; set; }

        [JsonIgnore]
        public Dictionary<string, string>? MisureDisponibili { get; set; } = new();

        public string? MisuraRiferimento { get; set; }

        /// <summary>
        /// Defaults to -1.
        /// </summary>
        public int ToRiferimento { get; set; } = -1;

        public bool Polarità { get; set; } = true;

        public SorgenteType TipoSorgente { get; set; }

        public BandSourceSelectorParameter BandsParameters { get; set; } = new BandSourceSelectorParameter();

        public double SogliaEvento { get; set; } //per il connesso

        public double MinimaDifferenzaRumore { get; set; } = 6; // per il connesso

        public bool EventoConnesso { get; set; }

        public string? SrcMeasureId { get; set; } //Id della misura sorgente

        public bool UnireIntervalli { get; set; }

        public bool AllowIntervalOverlap { get; set; }

        public bool AllowMaskOverlap { get; set; }

        [JsonIgnore]
        public List<IntervalloDateTime> Maschere { get; set; } = new();

        [JsonIgnore]
        public TimeHistory? MisuraPrincipaleCaricata { get; set; }
        public TimeHistory? MisuraPrincipaleCaricataForTest { get; set; }
        public bool CalcolaRumore { get; set; }

        public override string ToString()
        {
            // Relative thresholds are shown when MisuraRiferimento is set, absolute ones
            // otherwise; FiltroDurata and PreTrigger follow with no separator before them.
            return SorgenteName + Environment.NewLine +
                   MisuraPrincipale?.ToString() + Environment.NewLine +
                   (!String.IsNullOrEmpty(MisuraRiferimento) ? MisuraRiferimento + Environment.NewLine : "") +
                   (String.IsNullOrEmpty(MisuraRiferimento)
                       ? SogliaAttivazione.ToString() + " - " + SogliaDisattivazione.ToString()
                       : SogliaAttivazioneRelativa.ToString() + " - " + SogliaDisattivazioneRelativa.ToString()) +
                   FiltroDurata.ToString() +
                   PreTrigger.ToString() + " - " + PostTrigger.ToString();
        }

        public static bool operator ==(SourceParameters? left, SourceParameters? right)
        {
            bool equal = true;
            if (left is null)
            {
                return right is null;
            }
            else if (right is null)
            {
                return false;
            }
            // Each public property is compared with object.Equals, so list properties such as
            // FiltroTime match only when both sides hold the same list instance.
            foreach (PropertyInfo pi in left.GetType().GetProperties())
            {
                equal &= Equals(pi.GetValue(left), pi.GetValue(right));
            }

            return equal;

        }

        public static bool operator !=(SourceParameters? left, SourceParameters? right)
        {
            return !(left == right);
        }

        private void SetFiltroTime(FasciaOraria fascia, DateTime dateStart, DateTime dateEnd,
            IntervalloDateTime intervalloMisura, List<IntervalloDateTime> maschere)
        {
            // With no band, the whole range from dateStart to dateEnd becomes one interval, split
            // by Maschera around the masks.
            if (fascia == null)
            {
                var fT = new List<IntervalloDateTime>() { new IntervalloDateTime() { Start = dateStart, End = dateEnd } };

                FiltroTime = IntervalloDateTime.Maschera(fT[0], maschere);
                
            }
            else
            {
                IntervalliFascia(fascia, intervalloMisura,  maschere);
            }
        }

        private void IntervalliFascia(FasciaOraria fascia, IntervalloDateTime intervalloMisura, List<IntervalloDateTime> maschere)
        {
            // DayStart and DayEnd give the band's limits on the day of the measure start.
            var dayStart = fascia.DayStart(intervalloMisura.Start);
            var dayEnd = fascia.DayEnd(intervalloMisura.Start);
            // For a band from 08:00 to 18:00: a measure starting at 10:00 begins at 10:00 because
            // the band is still open, while one starting at 20:00 moves to 08:00 the next day.
            if (dayStart < intervalloMisura.Start)
            {
                dayStart = dayEnd > intervalloMisura.Start ? intervalloMisura.Start : fascia.DayStart(intervalloMisura.Start.AddDays(1));
            }

            DateTime lastDay = dayStart;
            DateTime date = dayStart;
            FiltroTime = new List<IntervalloDateTime>();
            // Each pass takes one day's window from lastDay to the band end, clipped to the
            // measure end, removes the masks and appends what is left.
            while (lastDay < intervalloMisura.End)
            {
                DateTime end = fascia.DayEnd(date);
                var fT = new IntervalloDateTime() { Start = lastDay, End = end < intervalloMisura.End ? end : intervalloMisura.End };
                List<IntervalloDateTime> list = IntervalloDateTime.Maschera(fT, maschere);
                FiltroTime.AddRange(list);
                date = date.AddDays(1);
                // The next window starts at the following day's band start, and the loop stops
                // once that start reaches the measure end.
                lastDay = fascia.DayStart(date);
            }
        }

    }
}

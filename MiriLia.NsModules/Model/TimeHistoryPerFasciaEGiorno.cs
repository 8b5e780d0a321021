/*
 * Pairs a day and time-band interval with the highest and lowest noise values and the intervals
 * where they occur, and builds a display label for it.
 */
using MiriLia.NsUtility;
using Newtonsoft.Json;

namespace MiriLia.NsModules.Model
{
    public class TimeHistoryPerFasciaEGiorno
    {
        public TimeHistoryPerFasciaEGiorno()
        {

        }

        public TimeHistoryPerFasciaEGiorno(IntervalliPerFasciaEGiorno intervallo)
        {
            FasciaEGiorno = intervallo;
        }

        /// <summary>
        /// Not serialized, so the series must be attached again after loading.
        /// </summary>
        [JsonIgnore]
        public TimeHistory TimeHistory { get; set; }
        public IntervalliPerFasciaEGiorno FasciaEGiorno { get; set; }
        public IntervalloDateTime IntervalloMaxRumore { get; set; }
        public double MaxRumore { get; set; }
        public IntervalloDateTime IntervalloMinRumore { get; set; }
        public double MinRumore { get; set; }

        [JsonIgnore]
        public string DataEFascia
        {
            get
            {
                // Day, month and year are joined by the current culture's date separator, because
                // '/' in a custom format means that separator. The band name follows after " - "
                // only when it is non-empty.
                string text = FasciaEGiorno.Date.ToString("dd/MM/yyyy");
                if (!string.IsNullOrEmpty(FasciaEGiorno.FasciaOrariaName))
                    text += " - " + FasciaEGiorno.FasciaOrariaName;
                return text;
            }
        }
    }
}

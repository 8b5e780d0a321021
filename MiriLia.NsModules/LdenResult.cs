/*
 * Holds Lden results, meaning per-source levels for each time band plus an overall entry,
 * optionally grouped under a date-time subdivision. InitFromSourceLevels fills one band from a
 * source's Livelli, using either the spread or the plain keys.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using System;
using System.Collections.Generic;

namespace MiriLia.NsModules
{
    public class LdenResultSuddiviso
    {
        public IntervalloDateTime Suddivisione { get; set; }
        public string Header { get; set; }

        public List<LdenResult> PerSorgente { get; set; }
    }

    public class LdenResult
    {
        public Sorgente Sorgente { get; set; }

        public List<LevelsForFascia> Levels { get; set; } = new List<LevelsForFascia>();
        public LevelsForFascia Lden { get; set; } = new LevelsForFascia();
    }

    public class LevelsForFascia
    {
        public FasciaOraria Fascia { get; set; }
        public double Leq { get; set; }
        public double LeqParziale { get; set; }
        public double Sel { get; set; }
        public double L { get; set; }
        public TimeSpan Durata { get; set; }

        /// <summary>
        /// Properties are set only when exactly one global Leq value exists; otherwise they keep
        /// their earlier values. Sel likewise changes only when its entry holds exactly one value.
        /// </summary>
        public void InitFromSourceLevels(Sorgente s, string parameterName, long durataTicks, bool spalmato)
        {
            var globalIndex = spalmato ? LivelliSorgente.LeqSpalmato : LivelliSorgente.Leq;
            var globalIndexLAE = spalmato ? LivelliSorgente.SelSpalmato : LivelliSorgente.Sel;
           
            if (s.Livelli.ContainsKey(parameterName) && s.Livelli[parameterName].ContainsKey(globalIndex))
            {
                if (s.Livelli[parameterName][globalIndex]?.Count == 1)
                {
                    Leq = Convert.ToDouble(s.Livelli[parameterName][globalIndex][0]);
                    // Without a Fascia the modifier is 0, so L equals Leq.
                    L = Leq + (Fascia?.LdenModifier ?? 0);
                    this.Durata = s.DurataComplessiva;

                    if (s.Livelli[parameterName].ContainsKey(globalIndexLAE))
                    {
                        if (s.Livelli[parameterName][globalIndexLAE]?.Count == 1)
                        {
                            Sel = Convert.ToDouble(s.Livelli[parameterName][globalIndexLAE][0]);
                        }
                    }
                    // Scales Leq by the source's share of durataTicks. One hour out of four gives
                    // 10*log10(0.25) ≈ -6.02, so a Leq of 60 becomes about 53.98. Because the
                    // division is done in double, a zero durataTicks yields infinity or NaN
                    // instead of an exception.
                    LeqParziale = Leq + 10 * Math.Log10(Durata.Ticks / (double)durataTicks);
                }
            }
        }
    }
}

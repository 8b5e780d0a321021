/*
 * Models reverberation decay data and the thresholds derived from it. Decadimento groups a decay
 * type, a ValoriDecadimento, an optional time interval and fitted decay lines keyed by a double.
 * Its copy constructor and DeepCopy rebuild the values and every line as new objects.
 * ValoriDecadimento rebuilds its DinamicaValue table whenever Scarto, Max or Start is set, while
 * DinamicaMax updates only the Tmax entry. The T-named and EDT getters read that table.
 */
using NodaTime;
using System.Linq;
using System.Collections.Generic;
using Raven.Client.Documents.Indexes;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Db
{
    public class Decadimento
    {
        /// <summary>
        /// The parameterless form uses a Scarto of 0.1.
        /// </summary>
        public Decadimento()
        {
            Valori = new ValoriDecadimento(0.1);
        }

        public Decadimento(double scarto)
        {
            Valori = new ValoriDecadimento(scarto);
        }

        /// <summary>
        /// Fitted lines are excluded from JSON, so a loaded instance starts with an empty
        /// dictionary and any lines must be rebuilt.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Dictionary<double, RettaDiDecadimento> DecayLine { get; set; } = new Dictionary<double, RettaDiDecadimento>();

        public Decadimento(Decadimento src)
        {
            DecayType = src.DecayType;
            FromAttachment = src.FromAttachment;
            // DinamicaMax is assigned before Max and Start in this initializer, so the rebuilds
            // those setters trigger compute Tmax from the copied value.
            Valori = new ValoriDecadimento(src.Valori.Scarto)
            {
                DinamicaMax = src.Valori.DinamicaMax,
                Max = src.Valori.Max,
                Scarto = src.Valori.Scarto,
                Settori = src.Valori.Settori.ToDictionary(x => x.Key, x => x.Value),
                Start = src.Valori.Start
            };
            // A new interval object is made so the copy does not share it with src; a null
            // interval stays null.
            Intervallo = src.Intervallo is null ? null : new IntervalloDateTime(src.Intervallo);
            DecayLine = new Dictionary<double, RettaDiDecadimento>();
            foreach (var l in src.DecayLine)
            {
                DecayLine.Add(l.Key, new RettaDiDecadimento()
                {
                    Slope = l.Value.Slope,
                    Offset = l.Value.Offset,
                    T60 = l.Value.T60,
                    TempoDiRiverbero = l.Value.TempoDiRiverbero
                });
            }
        }

        public DecayType DecayType { get; set; }
        public ValoriDecadimento Valori { get; set; }
        public IntervalloDateTime Intervallo { get; set; }
        public bool FromAttachment { get; set; }

        public Decadimento DeepCopy()
        {
            // Unlike the copy constructor, DeepCopy assigns the same Intervallo instance to the
            // result.
            var res = new Decadimento(this.Valori.Scarto)
            {
                DecayType = this.DecayType,
                Valori = new ValoriDecadimento(this.Valori.Scarto)
                {
                    DinamicaMax = this.Valori.DinamicaMax,
                    Max = this.Valori.Max,
                    Scarto = this.Valori.Scarto,
                    Settori = this.Valori.Settori.ToDictionary(x => x.Key, x => x.Value),
                    Start = this.Valori.Start,
                },
                Intervallo = Intervallo,
                DecayLine = new Dictionary<double, RettaDiDecadimento>()
            };
            // Each line is re-created, so changing a line in the copy leaves this instance's lines
            // unchanged.
            foreach (var l in DecayLine)
            {
                res.DecayLine.Add(l.Key, new RettaDiDecadimento()
                {
                    Slope = l.Value.Slope,
                    Offset = l.Value.Offset,
                    T60 = l.Value.T60,
                    TempoDiRiverbero = l.Value.TempoDiRiverbero
                });
            }
            return res;
        }
    }

    public class ValoriDecadimento
    {
        public Dictionary<SettoriDecadimento, IntervalloDateTime> Settori { get; set; } = new Dictionary<SettoriDecadimento, IntervalloDateTime>();
        /// <summary>
        /// The private setter means only InitDinamiche and the DinamicaMax setter replace or change
        /// this table.
        /// </summary>
        public Dictionary<SettoriDecadimento, double> DinamicaValue { get; private set; } = new Dictionary<SettoriDecadimento, double>();

        double _scarto;
        double _dinamicaMax;
        double _max;
        double _start;

        /// <summary>
        /// Setting Scarto runs InitDinamiche, so a new instance starts with a full table computed
        /// from zeros: EDT and T10 at -10, T60 at -60 and Tmax at 0.
        /// </summary>
        public ValoriDecadimento(double scarto)
        {
            Scarto = scarto;
        }
        public double Scarto
        {
            get { return _scarto; }
            set
            {
                _scarto = value;
                // The table depends only on Max, Start and DinamicaMax; assigning Scarto rebuilds
                // it from those.
                InitDinamiche();
            }
        }
        public double DinamicaMax
        {
            get { return _dinamicaMax; }
            set
            {
                _dinamicaMax = value;
                // Only Tmax is refreshed here, using the current Start; a later Start assignment
                // recomputes it through InitDinamiche.
                DinamicaValue[SettoriDecadimento.Tmax] = Start - _dinamicaMax;
            }
        }
        public double Max
        {
            get { return _max; }
            set
            {
                _max = value;
                InitDinamiche();
            }
        }
        public double Start
        {
            get { return _start; }
            set
            {
                _start = value;
                InitDinamiche();
            }
        }

        /// <summary>
        /// EDT is 10 below Max; T10, T20, T30 and T60 are 10, 20, 30 and 60 below Start; Tmax is
        /// DinamicaMax below Start. For Start 90, Max 92 and DinamicaMax 35, this gives EDT 82, T20
        /// 70, T60 30 and Tmax 55.
        /// </summary>
        void InitDinamiche()
        {
            DinamicaValue = new Dictionary<SettoriDecadimento, double>()
            {
                {SettoriDecadimento.EDT, Max - 10 },
                {SettoriDecadimento.T10, Start -10},
                {SettoriDecadimento.T20, Start -20},
                {SettoriDecadimento.T30, Start -30},
                {SettoriDecadimento.T60, Start -60},
                {SettoriDecadimento.Tmax, Start -DinamicaMax},
            };
        }

        [Newtonsoft.Json.JsonIgnore]
        public double EDT => DinamicaValue.GetValueOrDefault(SettoriDecadimento.EDT);
        [Newtonsoft.Json.JsonIgnore]
        public double T10 => DinamicaValue.GetValueOrDefault(SettoriDecadimento.T10);
        [Newtonsoft.Json.JsonIgnore]
        public double T20 => DinamicaValue.GetValueOrDefault(SettoriDecadimento.T20);
        [Newtonsoft.Json.JsonIgnore]
        public double T30 => DinamicaValue.GetValueOrDefault(SettoriDecadimento.T30);
        [Newtonsoft.Json.JsonIgnore]
        public double T60 => DinamicaValue.GetValueOrDefault(SettoriDecadimento.T60);
        [Newtonsoft.Json.JsonIgnore]
        public double Tmax => DinamicaValue.GetValueOrDefault(SettoriDecadimento.Tmax);

        [Newtonsoft.Json.JsonIgnore]
        public double T60Rev
        {
            get
            {
                // Computed directly from Start, so it gives the same value as the T60 entry of the
                // table.
                return Start - 60;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MiriLia.NsModules.Db
{

	public class GraphicLabel
	{

		public string Id { get; set; }

		public ValueTuple<double, double> Point { get; set; }
		public double Height { get; set; }

		public double Width { get; set; }
		public List<string> TextLines { get; set; }

		public string Text { get; set; }


		public override string ToString()
		{
			return Text;

		}

		public override int GetHashCode()
		{
			// Throws when Id is null.
			return Id.GetHashCode();
		}
		/// <summary>
		/// Equal when reference-equal or when obj is a Vista or a GraphicLabel with the same Id,
		/// consistent with GetHashCode using Id.
		/// </summary>
		public override bool Equals(object obj)
		{
			var b = base.Equals(obj);
			if (!b)
			{

				if (obj is Vista v)
				{
					b = v.Id == Id;
				}
				else if (obj is GraphicLabel g)
				{
					b = g.Id == Id;
				}
			}
			return b;
		}

	}
    #region New Impulse 1.8.1
	public class ComponentiImpulsive
	{
		public List<MiriLia.NsUtility.IntervalloDateTime> Maschere { get; set; } = new List<MiriLia.NsUtility.IntervalloDateTime>();
		[JsonIgnore]
		public List<ImpulsoPotenziale> ImpulsiScartati { get; set; } = new List<ImpulsoPotenziale>();

		public string Normativa { get; set; } = String.Empty;

		public ComponentiImpulsive() { }
		/// <summary>
		/// Masks are copied into a new list only when non-empty; otherwise the empty default list
		/// stays.
		/// </summary>
		public ComponentiImpulsive (List<ImpulsoSingolo> impulsi, NsUtility.TimeHistory ripetizioni, ImpulsiErrorCode errorCode, List<MiriLia.NsUtility.IntervalloDateTime> maschere,List<ImpulsoPotenziale> scartati,string normativa)
        {
			ImpulsiSingoli=impulsi;
			Ripetizioni = ripetizioni;
			ErrorCode = errorCode;
			if(maschere?.Count>0)
            {
				Maschere = maschere.ToList();
            }
			ImpulsiScartati = scartati;
			// MaxImpulsiOrari stays null without repetitions.
			if (ripetizioni?.Count>0)
            {
				MaxImpulsiOrari = new RipetizioneOraria(ripetizioni);
            }
			Normativa = normativa;
        }

		public List<ImpulsoSingolo> ImpulsiSingoli { get; set; }

		/// <summary>
		/// Livelli sonori e Timestamps riguardo agli impulsi effettivamente rilevati e ripetuti.
		/// TimeStamp riferito al massimo
		/// </summary>
		[JsonIgnore]
		public NsUtility.TimeHistory Ripetizioni { get; set; }

		public MeasureRef RipetizioniRef { get; set; }

		[JsonIgnore]
		public ImpulsiErrorCode ErrorCode { get; set; } = ImpulsiErrorCode.None;

		/// <summary>
		/// Limiti di riferimento e penalità da applicare
		/// </summary>
		public LimitiEPenalità Penalty { get; set; } = null;
		/// <summary>
		/// Colore del rilevamento. Rosso=Penalità. Verde=NoPenalità. 
		/// </summary>
		public int Color { get; set; }

		public RipetizioneOraria MaxImpulsiOrari { get; set; }
	}
	public class LimitiEPenalità : MiriLia.NsUtility.LimitiEPenalitàImpulsi
	{

		public int Ripetizioni { get; set; }

		public double Penalità { get; set; }

		public MiriLia.NsUtility.IntervalloDateTime IntervalloMaxRipetizioni { get; set; } = null;
	}
    #endregion

    #region Vecchio metodo
    /// <summary>
    /// Classe per contenere i risultati dell'analisi degli impulsi sonori. 120 179
    /// </summary>
    /// <example>
    /// 1.<see cref="ImpulsoSingolo"/> di durata 1000ms -> impulso singolo o <code>if(ImpulsoSingolo.Intervallo.Start==ImpulsoSingolo.Intervallo.End)</code>
    /// 2.<see cref="ImpulsoSingolo"/> doppio (<code>if(ImpulsoSingolo.Intervallo.End>ImpulsoSingolo.Intervallo.Start)</code>)
    /// Se la serie di impulsi generico non supera i 500ms di durata, sarà considerata tutta impulsiva 
    /// se sfora i 263º di penalità e le ripetizione orarie minime
    /// </example>
    public class ImpulsoSingolo
	{
		public MiriLia.NsUtility.IntervalloDateTime Intervallo { get; set; }

		public int Durata
		{
			get
			{

				// Uses the total duration in milliseconds, so 1.2 s gives 1200; a zero or
				// negative result is reported as 1000 ms.
				var ret = Convert.ToInt32((Intervallo.End - Intervallo.Start).TotalMilliseconds);
				if (ret <= 0)
				{
					ret = 1000;
				}
				return ret;
			}
		}

		public double MaxValue { get; set; }

		public double DiffSlowImpulse { get; set; }
	}

	public class ImpulsoPotenziale
	{
		public ImpulsoPotenziale(DateTime timeStampMax, double slowImpulseDiff)
		{
			this.TimeStampMax = timeStampMax;
			this.SlowImpulseDiff = slowImpulseDiff;
		}
		public DateTime TimeStampMax { get; set; }
		public double SlowImpulseDiff { get; set; }
	}

	/// <summary>
	/// Indica quante volte sono state contate ore con superamento di <see cref="Ripetizioni"/>.
	/// Questa classe viene applicata agli impulsi che hanno una Durata inferior a 500ms (Impulsi)
	/// da trattare nel seguente modo per un Periodo=Diurno/Notturno:
	/// 1.<code>if (Accumulo durata >= Ore di riferimento imposto dalla penalità), applico penalità</code>
	/// 2.<code>Se superato valore di <see cref="Ripetizioni"/> aggiungo ai dati di output le ripetizioni <see cref="Ripetizioni"/> di <see cref="ImpulsoSingolo"/></code>
	/// </summary>
	/// <example>
	/// Penalità -> 2d per limiti di riferimento Notturni: 
	/// 1.<code>if(Accumulo durata > 7.2h) applico penalità</code> - infatti il limite massimo del periodo notturno è non>34d+penalità 2d=36
	/// 2.<code>if(Numero ripetizioni >2.2) aggiungo 2 ripetizioni impulsive ai dati di ouput,ed anche le ore come detto prima </code> 
	/// </example>
	public class RipeilogoRipetizioni
	{

		public RipeilogoRipetizioni(int totale, RipetizioneOraria maxRipetizioniPerOra)
		{
			this.Totale = totale;
			MaxRipetizioniPerOra = maxRipetizioniPerOra;
		}

		/// <summary>
		/// Numero totale di ripetizioni impulsive
		/// </summary>
		public int Totale { get; set; }

		/// <summary>
		/// Ore di riferimento per gestire la penalità data dalla ripeizioni
		/// </summary>
		public RipetizioneOraria MaxRipetizioniPerOra
		{
			get; set;
		}
	}

	/// <summary>
	/// Keeps the hour with the most repetitions, taken from the first value of each sample.
	/// </summary>
	public class RipetizioneOraria
	{
		public RipetizioneOraria() { }

        public RipetizioneOraria(NsUtility.TimeHistory ripetizioni)
        {
			if (ripetizioni?.Count>0)
            {
				// OrderByDescending is stable, so on ties the earliest sample wins; Index is never
				// negative, so the check below always passes.
				var val = ripetizioni.Values.Select((v,i)=> new { Value = v[0], Index = i }).OrderByDescending(x => x.Value).First();

				if (val.Index >= 0)
                {
					Ripetizioni = Convert.ToInt32(ripetizioni.Values[val.Index][0]);
					// Starts at Timestamps and ends one hour after Timestamps2 of the same sample;
					// both series must be as long as Values.
					Intervallo = new NsUtility.IntervalloDateTime(ripetizioni.Timestamps[val.Index], ripetizioni.Timestamps2[val.Index].AddHours(1));
                }
            }
        }

        /// <summary>
        /// Numero massimo di ripetizioni che si sono verificate in una singola ora
        /// </summary>
        public int Ripetizioni { get; set; }

		public MiriLia.NsUtility.IntervalloDateTime Intervallo { get; set; }
	}
    #endregion
}

/*
 * Derives reverberation decay data from level time histories in dB. For each band it takes one
 * column, finds the background-noise intervals before and after the event, takes the loudest
 * sample between them and walks forward to mark where the level crosses the EDT, T10, T20, T30 and
 * T60 thresholds held in ValoriDecadimento. It then estimates the maximum usable dynamic range
 * with one of three selectable strategies and fits a regression line over the chosen sector. The
 * call path runs GetDecayIntervals (all bands), then GetDecayIntervals (one band), then
 * CacheDecadimento, GetSingleDecayIntervals and GetDecay, and finally GetDinamicaMassima and
 * CalcolaTempiDiRiverbero. Results are stored per signal name and sector in two dictionaries: one
 * for Impulse and one for every other decay type. Most public methods catch exceptions, log them
 * and return an empty or default result.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriLia.NsModules
{
    public class Reverberation : BaseLogged
    {
        /// <summary>
        /// A separate BaseLogged instance; the single-band, single-decay and regression methods log
        /// through its Log, while the other methods use the logging members inherited from
        /// BaseLogged.
        /// </summary>
        private BaseLogged _log = new BaseLogged();
        /// <summary>
        /// Drop in dB below the loudest sample that opens a decay in GetDecay. It is also passed to
        /// every Decadimento and ValoriDecadimento created here and sets the upper bound of the
        /// search in GetDinamicaMassimaViaCorrelazioneMax; the constructor overwrites the default
        /// of 5.
        /// </summary>
        public double Scarto { get; set; } = 5;
        public double EDTLevel { get; set; } = 10; // EDT è definito a partire da 10dB sotto al livello max
        /// <summary>
        /// Stored decays for non-Impulse types (Steady, Error and any other), keyed by signal name
        /// and then by sector; CacheDecadimento fills it.
        /// </summary>
        public Dictionary<string, Dictionary<SettoriDecadimento, Decadimento>> DecadimentiPerThPerDinamica { get; set; } = new();
        /// <summary>
        /// Same layout as the previous dictionary, but only for decays requested with
        /// DecayType.Impulse.
        /// </summary>
        public Dictionary<string, Dictionary<SettoriDecadimento, Decadimento>> DecadimentiPerThPerDinamicaImpulse { get; set; } = new();

        public Reverberation(double scarto)
        {
            Scarto = scarto;
        }

        /// <summary>
        /// Runs the single-band overload for band indices 0 to bands.Count − 1 and skips null
        /// results, so the list can be shorter than bands. It then forces one decay type on all
        /// returned decays. A null or empty signal yields an empty list. An exception is logged,
        /// and whatever was collected before it is returned.
        /// </summary>
        public List<Decadimento> GetDecayIntervals(TimeHistory signal, List<double> bands, DecayType decayType, int firstBandIndex, ReverberationSettings revSettings, SettoriDecadimento dinamica = SettoriDecadimento.Nessuno)
        {
            log.Debug("Begin");

            // Starts at Impulse so the first band reporting any other type wins. Example: band
            // types Impulse, Steady, Impulse give Steady for all three. The result stays Impulse
            // only if every band reports Impulse.
            DecayType autoSelectedType = DecayType.Impulse;

            List<Decadimento> decadimenti = new List<Decadimento>();
            try
            {
                if (signal?.Count > 0)
                {
                    for (int band = 0; band < bands.Count; band++)
                    {
                        var decadimento = GetDecayIntervals(signal, band, firstBandIndex, bands, decayType, dinamica, revSettings);
                        if (decadimento != null)
                        {
                            decadimenti.Add(decadimento);

                            if (autoSelectedType == DecayType.Impulse)
                            {
                                autoSelectedType = decadimento.DecayType;
                            }
                        }
                    }

                    // uniformo il decayType tra le bande
                    foreach (var d in decadimenti)
                    {
                        if (d != null)
                            d.DecayType = autoSelectedType;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            log.Debug("End");
            return decadimenti;
        }

        /// <summary>
        /// Reads column band + firstBandIndex of the signal and builds its decay. If a decay
        /// interval was found, it computes the maximum dynamic range and stores that window as the
        /// DinamicaMax sector. It then fits the regression over the requested sector, defaulting to
        /// T10, using bands[band] as the key. It returns null for a null signal, empty timestamps
        /// or a negative band. If bands has no entry at band, the exception is caught and null is
        /// returned.
        /// </summary>
        public Decadimento? GetDecayIntervals(TimeHistory signal, int band, int firstBandIndex, List<double> bands, DecayType decayType, SettoriDecadimento dinamica, ReverberationSettings revSettings)
        {
            _log.Log.Debug($"Begin - band:{band} - dinamica:{dinamica}");
            Decadimento? decadimento = null;
            try
            {
                if (signal != null)
                {
                    if (signal.Timestamps?.Length > 0 && band >= 0)
                    {
                        // band is relative to firstBandIndex; for example band 1 with
                        // firstBandIndex 3 reads column 4.
                        var ss = signal.GetSingleValueTimehistory(band + firstBandIndex);
                        if (ss?.Count > 0)
                        {
                            // cache del decadimento, così da non dover rifare il get dei decadimenti, passaggio costoso per la GUI
                            if (decadimento == null)
                            {
                                // decadimento is still null here, so each call recomputes the
                                // decay and stores it under the signal name and the caller's
                                // sector. At this point the sector is still Nessuno by default,
                                // because the T10 default is applied further down.
                                decadimento = CacheDecadimento(ss, dinamica, decayType);
                            }

                            if (decadimento != null)
                            {
                                // calcolo la dinamica max solo quando c'è la rilevazione degli intervalli
                                if (decadimento.Intervallo != null)
                                {
                                    (double DinamicaMax, IntervalloDateTime Intervallo, double Correlazione) dinamicaMassima = GetDinamicaMassima(ss, band, decadimento.Intervallo, decadimento.Valori.Max, decayType, revSettings);
                                    decadimento.Valori.DinamicaMax = dinamicaMassima.DinamicaMax;
                                    // Dictionary.Add throws on an existing key, so any earlier
                                    // DinamicaMax sector is removed before the new window is
                                    // added.
                                    if (decadimento.Valori.Settori.ContainsKey(SettoriDecadimento.DinamicaMax))
                                        decadimento.Valori.Settori.Remove(SettoriDecadimento.DinamicaMax);
                                    decadimento.Valori.Settori.Add(SettoriDecadimento.DinamicaMax, dinamicaMassima.Intervallo);
                                }

                                // normalizzo ad EDT, T10, T20 o T30; se non specificato, a T10
                                if (dinamica == SettoriDecadimento.Nessuno)
                                    dinamica = SettoriDecadimento.T10;

                                // If the decay never fell far enough to reach this sector, no
                                // regression is fitted and the decay is returned without a line
                                // for this band.
                                if (decadimento.Valori.Settori.ContainsKey(dinamica))
                                {
                                    // normalizzo i valori del decadimento in base alla dinamica specificata 
                                    var ssr = ss.Filtra(new IntervalloDateTime(decadimento.Valori.Settori[dinamica].Start, decadimento.Valori.Settori[dinamica].End), false);

                                    // The x values are OLE Automation dates, so time is measured
                                    // in days and any slope from the regression is in dB per day.
                                    CalcolaTempiDiRiverbero(decadimento, bands[band], decayType, dinamica, ssr.Timestamps.Select(ts => ts.ToOADate()).ToArray(), ssr.FirstValues.ToArray());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Log.Error(ex);
                decadimento = null;
            }

            _log.Log.Debug("End");
            return decadimento;
        }

        /// <summary>
        /// Works only on single-column series; for anything else it returns a Decadimento that
        /// holds only Scarto. It locates the first noise interval, then a second one searched from
        /// the first's index. For long steady decays it smooths the levels. It then runs GetDecay
        /// between the two noise intervals and copies the sectors it finds, adds a FondoDecadimento
        /// interval and classifies the decay as Steady or Impulse. Any exception yields null.
        /// </summary>
        public Decadimento? GetSingleDecayIntervals(TimeHistory signal, DecayType decayType)
        {
            _log.Log.Debug("Begin");
            Decadimento? decadimento;
            try
            {
                decadimento = new Decadimento(Scarto);

                if (signal != null)
                {
                    if (signal.Values?.Length > 0)
                    {
                        if (signal.Values[0].Length == 1)
                        {
                            // fondo ambiente iniziale
                            var fondo1 = LundebyAlgorithm.GetFondoInterval(signal);
                            // A negative index means no noise interval was found, so the Fondo1
                            // sector is left out.
                            if (fondo1.Item2 >= 0)
                            {
                                decadimento.Valori.Settori.Add(SettoriDecadimento.Fondo1, fondo1.Item1);
                            }

                            // The search for the second noise interval starts at the index where
                            // the first one was found.
                            var fondo2 = LundebyAlgorithm.GetFondoInterval(signal, fondo1.Item2);
                            if (fondo2.Item2 >= 0)
                            {
                                decadimento.Valori.Settori.Add(SettoriDecadimento.Fondo2, fondo2.Item1);
                            }

                            var max = signal.FirstValues.Max();
                            var indMax = signal.FirstValues.IndexOf(max);
                            // Smoothing applies only to Steady decays with more than 50 samples
                            // between the peak and the second noise interval. For example, a peak
                            // at index 100 and Fondo2 at 200 give 100 > 50, so the smoothed series
                            // is used. A missing Fondo2 (negative index) gives a negative
                            // difference, so no smoothing.
                            var ssr = decayType == DecayType.Steady && fondo2.Item2 - indMax > 50 ? FunzioniMatematiche.AvgSquared(signal) : signal; // cavallo di battaglia :)

                            if (ssr != null)
                            {
                                // FirstOrDefault on DateTime yields DateTime.MinValue when nothing
                                // matches. Array.IndexOf then normally returns −1, which fails
                                // GetDecay's range check and leaves the decay empty.
                                var indFondo1 = ssr.Timestamps.FirstOrDefault(ts => ts > fondo1.Item1.End);
                                // Enumerable.Reverse is used, so this is the last timestamp before
                                // the second noise interval starts.
                                var indFondo2 = ssr.Timestamps.Reverse().FirstOrDefault(ts => ts < fondo2.Item1.Start);

                                var ind1 = Array.IndexOf(ssr.Timestamps, indFondo1);
                                var ind2 = Array.IndexOf(ssr.Timestamps, indFondo2);

                                var decay = GetDecay(ssr, ind1, ind2);

                                // GetDecay leaves Start at DateTime.MinValue when no drop of
                                // Scarto dB was found or when the decay was reset and never
                                // reopened.
                                if (decay.Item1.Start != DateTime.MinValue)
                                {
                                    decadimento.Valori.Start = decay.Item3.Start;
                                    decadimento.Valori.Max = decay.Item3.Max;

                                    // A negative Fondo1 index makes this indexing throw, and the
                                    // catch block then returns null.
                                    DateTime startFondo = signal.Timestamps[fondo1.Item2];

                                    foreach (var settore in decay.Item3.Settori)
                                    {
                                        decadimento.Valori.Settori.Add(settore.Key, settore.Value);
                                    }
                                    // Marks the stretch from the start of the first noise interval
                                    // to the start of the decay.
                                    decadimento.Valori.Settori.Add(SettoriDecadimento.FondoDecadimento, new IntervalloDateTime { Start = startFondo, End = decay.Item1.Start });

                                    // Steady wins if the decay already carried it or if the decay
                                    // starts at least 500 ms after startFondo. For example, a 0.8
                                    // s gap gives Steady and a 0.3 s gap gives Impulse.
                                    decadimento.DecayType = decadimento.DecayType == DecayType.Steady || decay.Item1.Start - startFondo >= TimeSpan.FromMilliseconds(500) ? DecayType.Steady : DecayType.Impulse;

                                    decadimento.Intervallo = decay.Item1;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Log.Error(ex);
                decadimento = null;
            }

            _log.Log.Debug("End");
            return decadimento;
        }

        /// <summary>
        /// Returns (last index, 0) unless band lies in [0, Rank); in that case it runs the Lundeby
        /// search on that column from index 0 with the given masks.
        /// </summary>
        public (int, double) GetBackwardIntegrationLimit(TimeHistory signal, int band, List<IntervalloDateTime> masks)
        {
            (int, double) backwardIntegrationLimit = (signal.Count - 1, 0);

            if (band >= 0 && band < signal.Rank)
            {
                var ss = signal.GetSingleValueTimehistory(band);
                var lundeby = new LundebyAlgorithm(ss, null);
                backwardIntegrationLimit = lundeby.GetBackwardIntegrationLimit(0, masks);
            }

            return backwardIntegrationLimit;
        }

        /// <summary>
        /// Builds a new interval from decIntervallo with its End moved 500 ms later and passes it
        /// to the algorithm chosen in the settings. A setting that matches no case, or an
        /// exception, leaves the result at zero dynamic range, zero correlation and the extended
        /// interval.
        /// </summary>
        public (double DinamicaMax, IntervalloDateTime Intervallo, double Correlazione) GetDinamicaMassima(TimeHistory signal, int band, IntervalloDateTime decIntervallo, double max, DecayType decayType, ReverberationSettings revSettings)
        {
            base.Log.Debug("Begin");

            IntervalloDateTime decIntervalloConTolleranza = new IntervalloDateTime(decIntervallo);
            decIntervalloConTolleranza.End = decIntervalloConTolleranza.End.AddMilliseconds(500);
            (double DinamicaMax, IntervalloDateTime Intervallo, double Correlazione) dinamicaMassima = (0, decIntervalloConTolleranza, 0);

            try
            {
                switch (revSettings.IdentificazioneDinamicaMax)
                {
                    case AlgoritmoIdentificazioneDinamicaMassima.CorrelazioneMax:
                        dinamicaMassima = GetDinamicaMassimaViaCorrelazioneMax(signal, band, decIntervalloConTolleranza, max, decayType);
                        break;
                    case AlgoritmoIdentificazioneDinamicaMassima.DinamicaMax:
                        dinamicaMassima = GetDinamicaMassimaViaDinamicaMax(signal, band, decIntervalloConTolleranza, max, decayType);
                        break;
                    case AlgoritmoIdentificazioneDinamicaMassima.MixedMode:
                        dinamicaMassima = GetDinamicaMassimaViaMixedMode(signal, band, decIntervalloConTolleranza, max, decayType,revSettings.CorrelazioneMinima);
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End");
            return dinamicaMassima;
        }

        /// <summary>
        /// Does nothing unless both DinamicaValue and Settori contain the sector. Otherwise it fits
        /// a regression line over x and y anchored at the decay start and stores it under the band
        /// value, replacing any previous line. It then resets Valori.Start to the line's value at
        /// the decay start. When DinamicaMax is tracked, it recomputes DinamicaMax from that fitted
        /// start and Tmax.
        /// </summary>
        public void CalcolaTempiDiRiverbero(Decadimento decadimento, double band, DecayType decayType, SettoriDecadimento dinamica, double[] x, double[] y)
        {
            _log.Log.Debug("Begin");
            if (decadimento != null)
            {
                if (decadimento.Valori.DinamicaValue.ContainsKey(dinamica) && decadimento.Valori.Settori.ContainsKey(dinamica))
                {
                    double start, indEDT;
                    start = decadimento.Intervallo.Start.ToOADate();
                    // Passed by reference to Regressione, which can write a new value back into
                    // it.
                    indEDT = decadimento.Valori.T60Rev;

                    // calcolo la retta di regressione
                    if (decadimento.DecayLine.ContainsKey(band))
                        decadimento.DecayLine.Remove(band);
                    
                    decadimento.DecayLine.Add(band, RettaDiDecadimento.Regressione(x, y, start, ref indEDT));
                 
                    // calcolo del tmax
                    double max = decadimento.Valori.Tmax;
                    // The dynamic range below is measured from the fitted line rather than the raw
                    // sample. For example, a line value of 85 at the start and a Tmax of 40 give a
                    // DinamicaMax of 45.
                    decadimento.Valori.Start = decadimento.DecayLine[band].Y(decadimento.Intervallo.Start.ToOADate());

                    // calcolo della dinamica
                    if (decadimento.Valori.DinamicaValue.ContainsKey(SettoriDecadimento.DinamicaMax))
                        decadimento.Valori.DinamicaMax = decadimento.Valori.Start - max;
                }
            }
            _log.Log.Debug("End");
        }

        /// <summary>
        /// Works on the wide-band sum of the given bands. If no sample from two after the peak
        /// onward falls more than 25 dB below the peak, the result stays Error. Otherwise it takes
        /// the timestamp GetLastTimestampFromValue returns for peak − 5 dB and looks at the level
        /// one second earlier. For example, with a peak of 90, a level of 60 (30 dB down) gives
        /// Impulse and 80 gives Steady. An empty history, a failed lookup or an exception also
        /// yield Error.
        /// </summary>
        public DecayType IdentifyTypeDecay(TimeHistory th, double[] bands)
        {
            log.Debug("Begin");

            DecayType decayType = DecayType.Error;
            try
            {
                if (th?.Count > 0)
                {
                    TimeHistory wideBandth = th.GetWideBand(bands);
                    double max = wideBandth.FirstValues.Max();
                    var indMax = wideBandth.FirstValues.IndexOf(max);

                    // Rows are arrays, so FirstOrDefault returns null when no row is that deep
                    // below the peak.
                    if (wideBandth.Values.Skip(indMax + 2).FirstOrDefault(v => v[0] < max - 25) != null)
                    {
                        var end = wideBandth.GetLastTimestampFromValue(max - 5);
                        if (end.Item2 >= 0)
                        {
                            DateTime endM1 = end.Item1.AddSeconds(-1);
                            var valori = wideBandth[endM1];
                            // More than 25 dB below the peak one second earlier means the level
                            // had already fallen, which is classified as Impulse; a level still
                            // near the peak is classified as Steady.
                            if (max - valori[0] > 25)
                            {
                                decayType = DecayType.Impulse;
                            }
                            else
                            {
                                decayType = DecayType.Steady;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End");
            return decayType;
        }

        /// <summary>
        /// Wraps the given interval in a new Decadimento with no sectors or values filled in.
        /// </summary>
        public Decadimento? DecadimentoByIntervallo(IntervalloDateTime intervallo)
        {
            Decadimento decadimento = new Decadimento(Scarto);
            decadimento.Intervallo = intervallo;

            return decadimento;
        }

        /// <summary>
        /// Looks up a stored decay by signal name and sector. It uses the Impulse dictionary only
        /// for Impulse and the other dictionary for every other type, and returns null when either
        /// key is missing.
        /// </summary>
        private Decadimento? GetCachedDecadimento(TimeHistory signal, SettoriDecadimento dinamica, DecayType decayType)
        {
            Dictionary<SettoriDecadimento, Decadimento>? decadimentiPerThPerDinamica = decayType == DecayType.Impulse ? DecadimentiPerThPerDinamicaImpulse.GetValueOrDefault(signal.Name) : DecadimentiPerThPerDinamica.GetValueOrDefault(signal.Name);

            Decadimento? decadimento = null;
            if (decadimentiPerThPerDinamica != null)
            {
                decadimento = decadimentiPerThPerDinamica.GetValueOrDefault(dinamica);
            }

            return decadimento;
        }

        /// <summary>
        /// Computes the decay with GetSingleDecayIntervals and stores it under the signal name and
        /// sector, replacing any earlier entry. A null result is not stored but is still returned.
        /// An exception is logged and yields null.
        /// </summary>
        private Decadimento? CacheDecadimento(TimeHistory signal, SettoriDecadimento dinamica, DecayType decayType)
        {
            log.Debug("Begin");
            Decadimento? decadimento;
            try
            {
                decadimento = GetSingleDecayIntervals(signal, decayType);

                var decadimentiPerThPerDinamica = decayType == DecayType.Impulse ? DecadimentiPerThPerDinamicaImpulse : DecadimentiPerThPerDinamica;
                if (decadimento != null)
                {
                    if (decadimentiPerThPerDinamica.ContainsKey(signal.Name))
                    {
                        var decadimentiPerDinamica = decadimentiPerThPerDinamica[signal.Name];
                        if (decadimentiPerDinamica.ContainsKey(dinamica))
                            decadimentiPerDinamica[dinamica] = decadimento;
                        else
                            decadimentiPerDinamica.Add(dinamica, decadimento);
                    }
                    else
                    {
                        decadimentiPerThPerDinamica.Add(signal.Name, new Dictionary<SettoriDecadimento, Decadimento>() { { dinamica, decadimento } });
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                decadimento = null;
            }

            log.Debug("End");
            return decadimento;
        }

        /// <summary>
        /// Returns the decay interval, the index where the decay starts and the sector values.
        /// Unless 0 ≤ fondo1 ≤ fondo2 &lt; Count, it returns an empty interval, index fondo1 and
        /// empty values. Otherwise it scans from just after the loudest sample up to fondo2
        /// (exclusive). The first sample more than Scarto dB below the peak opens the decay, and
        /// each later threshold crossing records a sector from the decay start to that sample. A
        /// return above peak − Scarto, or three plateau samples in a row, resets the start so the
        /// next drop can reopen the decay.
        /// </summary>
        private (IntervalloDateTime, int, ValoriDecadimento) GetDecay(TimeHistory signal, int fondo1, int fondo2)
        {
            (IntervalloDateTime, int, ValoriDecadimento) retInd = (new IntervalloDateTime(), fondo1, new ValoriDecadimento(Scarto));

            List<SettoriDecadimento> settoriAggiunti = new List<SettoriDecadimento>();
            if (fondo1 >= 0 && fondo1 <= fondo2 && fondo2 < signal.Count)
            {
                // DateTime.MinValue marks "no decay found" for the caller.
                retInd.Item1.Start = DateTime.MinValue;
                retInd.Item1.End = signal.Timestamps[fondo2];

                (int IndexLoudest, double ValoreLoudest) loudest = FindMax(signal, fondo1, fondo2);
                retInd.Item3.Max = loudest.ValoreLoudest;

                // −1 means no decay start has been found yet.
                retInd.Item2 = -1;

                int countContenimento = 0;
                // Size of the moving window used to detect a plateau in the level.
                int hopSizeMediaContenimento = 10;
                for (int i = loudest.IndexLoudest + 1; i < fondo2; i++)
                {
                    double valoreCorrente = signal.Values[i][0];
                    var timestamp = signal.Timestamps[i];

                    double mediaScorsiContenimento = 0;
                    // The mean is computed only after more than 10 samples past the peak. Before
                    // that it stays 0, and the plateau counter cannot grow because its test
                    // requires a positive mean.
                    if (i - loudest.IndexLoudest > hopSizeMediaContenimento)
                        mediaScorsiContenimento = FunzioniMatematiche.MediadB(signal.Values.Skip(i - hopSizeMediaContenimento).Take(hopSizeMediaContenimento).Select(v => v[0]).ToArray());

                    //se trovo il primo valore sotto il loudest (a scarto db), pongo inizo la sezione del decadimento
                    if (valoreCorrente < retInd.Item3.Max - Scarto && retInd.Item2 == -1)
                    {
                        retInd.Item1.Start = signal.Timestamps[i];
                        retInd.Item2 = i;
                        retInd.Item3.Start = valoreCorrente;
                    }
                    //se sono arrivato fuori SNR cn -scarto, avendo già trovato l'inizio della sezione di decadimento, reimposto tutto il decadimento per cercarne uno migliore
                    else if (valoreCorrente >= retInd.Item3.Max - Scarto || countContenimento >= 3)
                    {
                        // Clearing settoriAggiunti lets every sector be marked again for the
                        // reopened decay. The old entries stay in Settori until they are replaced
                        // through the remove-then-add steps below.
                        retInd.Item1.Start = DateTime.MinValue;
                        retInd.Item2 = -1;

                        settoriAggiunti.Clear();
                        countContenimento = 0;
                    }
                    // EDT - se quando il decadimento rientra sotto il -scarto, non è -10dB rispetto a loudest, arrivo qui sotto e segno la fine di EDT nel punto successivo
                    else if (valoreCorrente < retInd.Item3.EDT && !settoriAggiunti.Contains(SettoriDecadimento.EDT))
                    {
                        // Because the branches are else-if, one sample marks at most one sector.
                        // If a single step crosses both the EDT and T10 thresholds, T10 is marked
                        // on the next sample that is still below its threshold.
                        if (retInd.Item3.Settori.ContainsKey(SettoriDecadimento.EDT))
                            retInd.Item3.Settori.Remove(SettoriDecadimento.EDT);
                        retInd.Item3.Settori.Add(SettoriDecadimento.EDT, new IntervalloDateTime(retInd.Item1.Start, timestamp));
                        settoriAggiunti.Add(SettoriDecadimento.EDT);
                    }
                    // T10 - -10dB
                    else if (valoreCorrente < retInd.Item3.T10 && !settoriAggiunti.Contains(SettoriDecadimento.T10))
                    {
                        if (retInd.Item3.Settori.ContainsKey(SettoriDecadimento.T10))
                            retInd.Item3.Settori.Remove(SettoriDecadimento.T10);
                        retInd.Item3.Settori.Add(SettoriDecadimento.T10, new IntervalloDateTime(retInd.Item1.Start, timestamp));
                        settoriAggiunti.Add(SettoriDecadimento.T10);
                    }
                    // T20 - -20dB
                    else if (valoreCorrente < retInd.Item3.T20 && !settoriAggiunti.Contains(SettoriDecadimento.T20))
                    {
                        if (retInd.Item3.Settori.ContainsKey(SettoriDecadimento.T20))
                            retInd.Item3.Settori.Remove(SettoriDecadimento.T20);
                        retInd.Item3.Settori.Add(SettoriDecadimento.T20, new IntervalloDateTime(retInd.Item1.Start, timestamp));
                        settoriAggiunti.Add(SettoriDecadimento.T20);
                    }
                    // T30 - -30dB
                    else if (valoreCorrente < retInd.Item3.T30 && !settoriAggiunti.Contains(SettoriDecadimento.T30))
                    {
                        if (retInd.Item3.Settori.ContainsKey(SettoriDecadimento.T30))
                            retInd.Item3.Settori.Remove(SettoriDecadimento.T30);
                        retInd.Item3.Settori.Add(SettoriDecadimento.T30, new IntervalloDateTime(retInd.Item1.Start, timestamp));
                        settoriAggiunti.Add(SettoriDecadimento.T30);
                    }
                    // T60 - -60dB
                    else if (valoreCorrente < retInd.Item3.T60 && !settoriAggiunti.Contains(SettoriDecadimento.T60))
                    {
                        if (retInd.Item3.Settori.ContainsKey(SettoriDecadimento.T60))
                            retInd.Item3.Settori.Remove(SettoriDecadimento.T60);
                        retInd.Item3.Settori.Add(SettoriDecadimento.T60, new IntervalloDateTime(retInd.Item1.Start, timestamp));
                        settoriAggiunti.Add(SettoriDecadimento.T60);
                    }

                    // se arrivo sotto lo scarto e me ne esco lo stesso, significa che ho avuto dei valori che mi fanno moooolto sospettare che sia coda di decadimento piuttosto che di un secondo impulso
                    // e non controllo neanche la fine del rumore di fondo ma direttamente chiudo il decadimento

                    if (mediaScorsiContenimento > 0 && mediaScorsiContenimento - 0.2 < valoreCorrente && loudest.ValoreLoudest - valoreCorrente < 10)
                    {
                        countContenimento++;
                    }
                    else
                    {
                        countContenimento = 0;
                    }
                }
            }

            return retInd;
        }

        (int, double) FindMax(TimeHistory signal, int fondo1, int fondo2)
        {
            (int, double) max = (fondo1, signal.Values[fondo1][0]);
            // Scans [fondo1, fondo2) and keeps only strictly greater values, so ties keep the
            // earliest index. With fondo1 == fondo2 it returns fondo1 itself.
            for (int i = fondo1 + 1; i < fondo2; i++)
            {
                double valoreCorrente = signal.Values[i][0];
                if (valoreCorrente > max.Item2)
                {
                    max.Item2 = valoreCorrente;
                    max.Item1 = i;
                }
            }

            return max;
        }

        double EstimateNoiseLevel(TimeHistory th, double startPoint = 0, RettaDiDecadimento? rd = null)
        {
            // By default the noise estimate starts at the last 10% of the series; for example,
            // Count = 100 starts it at index 90.
            int noiseLevelEndIndex = (int)Math.Floor(th.Count * .9);
            if (rd != null && startPoint > 0)
            {
                // Level of the first sample whose timestamp is later than startPoint; both values
                // are in OLE Automation days.
                double startPointVal = th.Values[Array.IndexOf(th.Timestamps, th.Timestamps.FirstOrDefault(ts => ts.ToOADate() > startPoint))][0];
                // Index of the first sample, counted from the beginning of the series, whose level
                // exceeds startPointVal − 5 dB.
                noiseLevelEndIndex = th.FirstValues.IndexOf(th.FirstValues.FirstOrDefault(v => v > startPointVal - 5));
            }

            double noiseLevel = 0;
            // An index of 0 or less, or one past the end, leaves the estimate at 0.
            if (noiseLevelEndIndex > 0 && noiseLevelEndIndex < th.Count)
            {
                // Take with a Range excludes the end index, so the dB mean covers
                // noiseLevelEndIndex to Count − 2. For example, Count 100 with start 90 averages
                // samples 90 to 98.
                noiseLevel = FunzioniMatematiche.MediadB(th.FirstValues.Take(new Range(noiseLevelEndIndex, th.Count - 1)).ToArray());
            }

            return noiseLevel;
        }

        (double DinamicaMax, IntervalloDateTime Intervallo, double Correlazione) GetDinamicaMassimaViaDinamicaMax(TimeHistory signal, int band, IntervalloDateTime decIntervalloConTolleranza, double max, DecayType decayType)
        {
            // Uses the whole extended window as one block. The result is the absolute time–level
            // correlation over the window, and the dynamic range is the peak minus the first value
            // of the window's last row. For example, a peak of 92 and a final level of 51 give 41.
            // An empty window or an exception leaves zero dynamic range and zero correlation.
            base.Log.Debug("Begin");
            (double DinamicaMax, IntervalloDateTime Intervallo, double Correlazione) dinamicaMassima = (0, decIntervalloConTolleranza, 0);

            try
            {
                TimeHistory? ssr = signal.Filtra(decIntervalloConTolleranza, false);
                if (ssr?.Count > 0)
                {
                    double[] tsPerCorrelazione = ssr.Timestamps.Select(ts => ts.ToOADate()).ToArray();
                    // For multi-column windows only the requested band's column is correlated.
                    var th = ssr.Rank == 1 ? ssr : ssr.GetSingleValueTimehistory(band);
                    double[] valoriPerCorrelazione = th.FirstValues.ToArray();
                    dinamicaMassima.Correlazione = Math.Abs(FunzioniMatematiche.Correlation(tsPerCorrelazione, valoriPerCorrelazione));
                    // DinamicaMax here is the drop in dB from the peak to the last level in the window.
                    dinamicaMassima.DinamicaMax = max - (ssr.Values.LastOrDefault()?.First() ?? max);
                    dinamicaMassima.Intervallo = decIntervalloConTolleranza;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            base.Log.Debug($"End: {dinamicaMassima:F1}");
            return dinamicaMassima;
        }

        (double DinamicaMax, IntervalloDateTime Intervallo, double Correlazione) GetDinamicaMassimaViaCorrelazioneMax(TimeHistory signal, int band, IntervalloDateTime decIntervalloConTolleranza, double max, DecayType decayType)
        {
            // Searches for the level span below peak − Scarto whose samples correlate best with
            // time. The span starts 10 dB wide and grows by 1 dB per pass. Each pass takes the
            // index range FiltraDesc returns for that span and computes the absolute correlation.
            // Spans of at least 5 samples are preferred, and spans with fewer samples serve as a
            // fallback. Ties go to the later, wider span because the comparison is ≥.
            base.Log.Debug("Begin");
            (double DinamicaMax, IntervalloDateTime Intervallo, double Correlazione) dinamicaMassima = (0, decIntervalloConTolleranza, 0);
            (double DinamicaMax, IntervalloDateTime Intervallo, double Correlazione) dinamicaMassimaBG4 = (0, decIntervalloConTolleranza, 0);

            try
            {
                // tolgo la coda dei valori non positivi
                if (decayType == DecayType.Impulse)
                {
                    // Index of the last positive sample. Looking it up by value still finds that
                    // sample, since no positive value follows it.
                    var ind = signal.FirstValues.LastIndexOf(signal.FirstValues.LastOrDefault(v => v > 0));
                    signal = signal.Filtra(0, ind + 1, true); // +1 perché poi mi serve fino a quel valore incluso
                }

                TimeHistory? ssr = signal.Filtra(decIntervalloConTolleranza, false);

                // Upper edge of every searched span. For example, a peak of 90 with Scarto 5 gives
                // 85, so the first span is 75 to 85 dB.
                double delta = max - Scarto;

                int hopSize = 10;
                int growingMaskSize = 0;
                DateTime oldStart = decIntervalloConTolleranza.Start;
                if (ssr?.Count > 0)
                {
                    int actSize = hopSize + growingMaskSize;
                    // With Scarto 5 the width can grow to 55 dB. The loop also stops once delta −
                    // width is no longer positive; for example, delta 40 stops at width 40.
                    while (delta - actSize > 0 && actSize <= 60 - Scarto) // così non entro in loop infinito qualora non mi riuscisse a trovare regressioni migliori o peggiori
                    {
                        // Single-column windows are read at column 0 whatever the band index.
                        int bandIndex = ssr.Rank > 1 ? band : 0;
                        (int indexTo, int indexFrom) = ssr.FiltraDesc(oldStart, bandIndex, delta - actSize, delta);
                        // A negative index means FiltraDesc found no samples in the span, so wider
                        // spans are not tried.
                        if (indexTo < 0 || indexFrom < 0)
                            break;

                        double[] xCorr = ssr.Timestamps.Select(ts => ts.ToOADate()).Take(new Range(indexFrom, indexTo + 1)).ToArray();
                        double[] yCorr = (ssr.Rank == 1 ? ssr : ssr.GetSingleValueTimehistory(band)).FirstValues.Take(new Range(indexFrom, indexTo + 1)).ToArray();
                        double corr = Math.Abs(FunzioniMatematiche.Correlation(xCorr, yCorr));

                        // Spans of fewer than 5 samples are kept separately and are used only if
                        // no longer span produced a nonzero correlation.
                        if (yCorr.Length < 5 && corr >= dinamicaMassimaBG4.Correlazione)
                        {
                            dinamicaMassimaBG4.Correlazione = corr;
                            dinamicaMassimaBG4.DinamicaMax = actSize;

                            // solo per mostrare in GUI la correlazione faccio terminare il segnale prima
                            dinamicaMassimaBG4.Intervallo.End = ssr.Timestamps[indexTo];
                        }

                        if (yCorr.Length >= 5 && corr >= dinamicaMassima.Correlazione)
                        {
                            dinamicaMassima.Correlazione = corr;
                            dinamicaMassima.DinamicaMax = actSize;
                            dinamicaMassima.Intervallo.End = ssr.Timestamps[indexTo];

                            // Once a span reaches the last sample of the window, a wider span adds
                            // no samples, so the search stops.
                            if (indexTo == ssr.Count - 1)
                                break;
                        }

                        growingMaskSize++;
                        actSize = hopSize + growingMaskSize;
                    }

                    // A correlation of 0 here means no span of at least 5 samples was accepted, so
                    // the short-span result is used.
                    if (dinamicaMassima.Correlazione == 0)
                        dinamicaMassima = dinamicaMassimaBG4;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            base.Log.Debug($"End: {dinamicaMassima:F1}");
            return dinamicaMassima;
        }

        (double DinamicaMax, IntervalloDateTime Intervallo, double Correlazione) GetDinamicaMassimaViaMixedMode(TimeHistory signal, int band, IntervalloDateTime decIntervalloConTolleranza, double max, DecayType decayType, double correlazioneMin)
        {
            // Tries the whole-window estimate first and keeps it if its correlation reaches
            // correlazioneMin. Otherwise it runs the correlation search. For example, a minimum of
            // 0.95 and a whole-window correlation of 0.91 trigger the search.
            base.Log.Debug("Begin");
            (double DinamicaMax, IntervalloDateTime Intervallo, double Correlazione) dinamicaMassima = (0, decIntervalloConTolleranza, 0);
            try
            {
                dinamicaMassima = GetDinamicaMassimaViaDinamicaMax(signal, band, decIntervalloConTolleranza, max, decayType);
                if (dinamicaMassima.Correlazione < correlazioneMin)
                {
                    dinamicaMassima = GetDinamicaMassimaViaCorrelazioneMax(signal, band, decIntervalloConTolleranza, max, decayType);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            base.Log.Debug($"End: {dinamicaMassima.DinamicaMax:F1}");
            return dinamicaMassima;
        }
    }
}

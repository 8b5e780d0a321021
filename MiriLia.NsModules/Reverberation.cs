/*
 * Computes band-by-band reverberation decays from a level time history. For each band it takes a
 * single-value series and brackets the decay between two background ranges found by
 * LundebyAlgorithm. It then marks the decay start Scarto dB below the maximum and records where
 * the level first crosses each sector threshold (EDT, T10 to T60). Each found decay is stored by
 * series name and sector in one of two dictionaries, picked by decay type. A strategy from the
 * settings then picks the usable dynamic range, stored as the DINAMICAMASSIMA sector. A regression
 * line fitted over the requested sector's points is stored per band frequency in the decay's
 * DecayLine.
 */
using MiriLia.NsUtility;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using MiriLia.NsModules.Db;
using static MiriLia.NsUtility.FunzioniMatematiche;

namespace MiriLia.NsModules
{
    /// <summary>
    /// Classe per il calcolo del tempo di riverbero
    /// </summary>
    public class Reverberation : BaseLogged
    {
        /// <summary>
        /// Separate BaseLogged instance; the single-band, single-decay and regression methods log
        /// through its Log, while the other methods use the inherited logger.
        /// </summary>
        BaseLogged _log = new();
        /// <summary>
        /// Limite minimo del fondo
        /// </summary>
        public double Scarto { get; set; } = 5.0d;

        /// <summary>
        /// Limite massimo della ricerca del tempo di riverbero
        /// </summary>
        public double EDTLevel { get; set; } = 10.0d;

        /// <summary>
        /// dizionario che permette di accedere, tramite il nome del timehistory e il settore, alla struttura cache del decadimento
        /// </summary>
        public Dictionary<string, Dictionary<SettoriDecadimento, Decadimento>> DecadimentiPerThPerDinamica { get; set; } = new();
        /// <summary>
        /// Same layout as DecadimentiPerThPerDinamica, but CacheDecadimento and
        /// GetCachedDecadimento use this one only when the requested decay type is IMPULSE.
        /// </summary>
        public Dictionary<string, Dictionary<SettoriDecadimento, Decadimento>> DecadimentiPerThPerDinamicaImpulse { get; set; } = new();

        /// <summary>
        /// Costruttore dell'oggetto Riverbero
        /// </summary>
        /// <param name="scarto">distanza del limite inferiore dell'intervallo di riverbero dalla Dinamica Massima</param>
        public Reverberation(double scarto)
        {
            // Scarto is handed to every Decadimento and ValoriDecadimento built here. It is the
            // drop below the maximum that marks the decay start, and it also lowers the top of the
            // correlation search.
            this.Scarto = scarto;
        }

        /// <summary>
        /// Metodo per il calcolo del tempo di riverbero su più banda
        /// </summary>
        /// <param name="signal">time history del segnale di tipo Leq</param>
        /// <param name="bands">vettore delle frequenze in Hz</param>
        /// <param name="decayType">tipologia del decadimento</param>
        /// <param name="firstBandIndex">indice della prima banda inclusa nel calcolo</param>
        /// <param name="revSettings">impostazioni del calcolo del tempo di riverbero</param>
        /// <param name="dinamica">indice per identificare il settore del decadimento</param>
        /// <returns>lista dei decadimenti trovati, vuota se non ce ne sono</returns>
        public List<Decadimento> GetDecayIntervals(TimeHistory signal, List<double> bands, DecayType decayType, int firstBandIndex, ReverberationSettings revSettings, SettoriDecadimento dinamica = default)
        {
            Log.Debug("Begin");
            // Seed value: the first band result whose type differs from IMPULSE fixes the type
            // shared by all bands. For example, per-band types IMPULSE, SINGLE, IMPULSE all become
            // SINGLE; if every band is IMPULSE, all stay IMPULSE.
            var decayTypeReduced = DecayType.Impulse;
            var res = new List<Decadimento>();
            try
            {
                // A null or empty signal skips all work and returns an empty list.
                if (signal?.Count>0)
                {
                    for (int b = 0; b < bands.Count; b++)
                    {
                        // b is relative to firstBandIndex: the single-band overload adds the
                        // offset to select the signal column, but uses b directly to index bands.
                        var result = GetDecayIntervals(signal, b, firstBandIndex, bands, decayType, dinamica, revSettings);
                        // Bands without a decay interval are left out, so the returned list can be
                        // shorter than bands and its positions need not match band indices.
                        if(result?.Intervallo!=null)
                        {
                            res.Add(result);
                            if (decayTypeReduced == DecayType.Impulse)
                            {
                                decayTypeReduced = result.DecayType;
                            }
                        }
                    }
                    // A second pass is needed because the shared type is known only after every
                    // band has been processed.
                    foreach (var item in res)
                    {
                        if (item != null)
                            item.DecayType = decayTypeReduced;
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the results gathered so far are still returned.
                Log.Error(ex);
            }
            Log.Debug("End");
            return res;
        }


        /// <summary>
        /// Metodo per il calcolo del tempo di riverbero su una sola banda
        /// </summary>
        /// <param name="signal">time history del segnale di tipo Leq</param>
        /// <param name="band">indice della frequenza su cui effettuare il calcolo del tempo di riverbero</param>
        /// <param name="firstBandIndex">indice della prima banda inclusa nel calcolo</param>
        /// <param name="bands">vettore delle frequenze in Hz</param>
        /// <param name="dinamica">indice per identificare il settore del decadimento</param>
        /// <returns>decadimento trovato, null se non presente</returns>
        public Decadimento GetDecayIntervals(TimeHistory signal, int band, int firstBandIndex, List<double> bands, DecayType decayType, SettoriDecadimento dinamica, ReverberationSettings revSettings)
        {
            _log.Log.Debug($"Begin - band:{band} - dinamica:{dinamica}");
            Decadimento res = null;
            try
            {
                // Requires timestamps and a non-negative band; otherwise the method returns null
                // without logging an error.
                if (signal != null && signal.Timestamps?.Length > 0 && band >= 0)
                {
                    // The column is band + firstBandIndex, while bands[band] below uses the
                    // relative index as the frequency key of the decay line.
                    var th = signal.GetSingleValueTimehistory(band + firstBandIndex);
                    if (th?.Count > 0)
                    {
                        // res is still null here, so the decay search always runs again and
                        // overwrites the stored entry.
                        if (res == null)
                        {
                            res = CacheDecadimento(th, dinamica, decayType);
                        }
                        if (res?.Intervallo != null)
                        {
                            // The dynamic-range search starts from the found decay interval and
                            // uses the decay's maximum as its reference level.
                            var d = GetDinamicaMassima(th, band, res.Intervallo, res.Valori.Max, decayType, revSettings);
                            res.Valori.DinamicaMax = d.massimo;
                            // Dictionary.Add throws on a duplicate key, so any earlier
                            // DINAMICAMASSIMA sector is removed before the new one is added.
                            if (res.Valori.Settori.ContainsKey(SettoriDecadimento.Tmax))
                            {
                                res.Valori.Settori.Remove(SettoriDecadimento.Tmax);
                            }
                            res.Valori.Settori.Add(SettoriDecadimento.Tmax, d.intervallo);
                            // With no sector requested, the regression uses T10.
                            if(dinamica == SettoriDecadimento.None)
                            {
                                dinamica = SettoriDecadimento.T10;
                            }
                            // If the level never crossed the requested sector's threshold, no line
                            // is fitted and the decay is returned as is.
                            if (res.Valori.Settori.ContainsKey(dinamica))
                            {
                                // Only the samples inside the sector interval go into the
                                // regression, with time as OLE Automation dates (days) on x and
                                // level on y.
                                var thDec = th.Filtra(new IntervalloDateTime(res.Valori.Settori[dinamica].Start, res.Valori.Settori[dinamica].End), false, false);
                                CalcolaTempiDiRiverbero(res, bands[band], decayType, dinamica, thDec.Timestamps.Select(ts => ts.ToOADate()).ToArray(), thDec.FirstValues.ToArray());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Log.Error(ex);
                // Any failure discards the partial decay, so callers see null.
                res = null;
            }
            _log.Log.Debug("End");
            return res;
        }

        /// <summary>
        /// Looks for one decay in a single-column series: two background ranges bound the search,
        /// GetDecay finds the decay and its sector crossings, and the result is then classified as
        /// SINGLE or IMPULSE.
        /// </summary>
        public Decadimento GetSingleDecayIntervals(TimeHistory signal, DecayType decayType)
        {
            _log.Log.Debug("Begin");
            Decadimento res;
            try
            {
                res = new Decadimento(Scarto);
                // Multi-column or empty input skips the search, and the new Decadimento is
                // returned without any sectors.
                if (signal != null && signal.Values?.Length > 0 && signal.Values[0].Length == 1)
                {
                    // The second background search starts from the index found by the first, so
                    // FONDO2 lies after FONDO1.
                    var findFondo = LundebyAlgorithm.GetFondoInterval(signal, 0);
                    if (findFondo.fineIndex >= 0)
                    {
                        res.Valori.Settori.Add(SettoriDecadimento.Fondo, findFondo.Item1);
                    }
                    var findFondo2 = LundebyAlgorithm.GetFondoInterval(signal, findFondo.fineIndex);
                    if (findFondo2.fineIndex >= 0)
                    {
                        res.Valori.Settori.Add(SettoriDecadimento.Fondo2, findFondo2.Item1);
                    }
                    var maxValue = signal.FirstValues.Max();
                    var maxValueIndex = signal.FirstValues.IndexOf(maxValue);
                    // For SINGLE decays whose second background lies more than 50 samples after
                    // the maximum, the search runs on the AvgSquared series (span 4). For example,
                    // maximum at index 100 and second background at 200 gives 100 > 50, so the
                    // smoothed series is used.
                    var th = (decayType == DecayType.Source && (findFondo2.fineIndex - maxValueIndex > 50)) ? signal.AvgSquared(span: 4) : signal;
                    if (th != null)
                    {
                        // The search window is the first sample after the first background ends to
                        // the last sample before the second one starts. If either is missing, the
                        // default DateTime gives an IndexOf of -1, and GetDecay's range check
                        // rejects it.
                        var l = th.Timestamps.FirstOrDefault(ts => ts > findFondo.Item1.End);
                        var r = th.Timestamps.Reverse().FirstOrDefault(ts => ts < findFondo2.Item1.Start);
                        var indexL = Array.IndexOf(th.Timestamps, l);
                        var indexR = Array.IndexOf(th.Timestamps, r);
                        var settori = GetDecay(th, indexL, indexR);
                        // GetDecay leaves Start at DateTime.MinValue when no decay start survived
                        // its scan.
                        if (settori.decIntervallo.Start != DateTime.MinValue)
                        {
                            res.Valori.Start = settori.valori.Start;
                            res.Valori.Max = settori.valori.Max;
                            var intervalloF = signal.Timestamps[findFondo.fineIndex];
                            foreach (var set in settori.valori.Settori)
                            {
                                res.Valori.Settori.Add(set.Key, set.Value);
                            }
                            // FONDO3 runs from the first background's index timestamp up to the
                            // decay start.
                            res.Valori.Settori.Add(SettoriDecadimento.Plateau, new IntervalloDateTime { Start = intervalloF, End = settori.decIntervallo.Start });
                            // A decay is SINGLE if the new Decadimento already has that type, or
                            // if at least 500 ms pass between the first background index and the
                            // decay start. Otherwise it is IMPULSE. For example, a 0.3 s gap gives
                            // IMPULSE unless the constructor set SINGLE.
                            res.DecayType = (res.DecayType == DecayType.Source || settori.decIntervallo.Start - intervalloF >= new TimeSpan(TimeSpan.TicksPerMillisecond * 500)) ? DecayType.Source : DecayType.Impulse;
                            res.Intervallo = settori.decIntervallo;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Log.Error(ex);
                // Errors discard the result and return null.
                res = null;
            }
            _log.Log.Debug("End");
            return res;
        }

        /// <summary>
        /// Builds an IMPULSE decay on a single-column series, starting from a decay found earlier.
        /// It searches from source's start to the last positive sample, keeps source's background
        /// sectors, and sets sector crossings without GetDecay's reset logic.
        /// </summary>
        public Decadimento GetSingleDecayIntervalsImpulse(TimeHistory signal, Decadimento source)
        {
            _log.Log.Debug("Begin");
            Decadimento res = null;

            try
            {
                if (signal != null && signal.Values?.Length > 0 && signal.Values[0].Length == 1)
                {
                    if(source?.Intervallo!=null)
                    {
                        // Position of the source decay start in this series; the loop below finds
                        // the last sample with a positive level.
                        var startIndex = signal.IndexOf(source.Intervallo.Start, false);
                        var fine = -1;
                        for (int i = signal.Count - 1; i >= 0; i--)
                        {
                            if(signal.Values[i][0] > 0)
                            {
                                fine = i;
                                break;
                            }
                        }
                        // The start must lie before the last positive sample; otherwise the result
                        // is null.
                        if(0 <= startIndex && startIndex < fine)
                        {
                            res = new Decadimento(Scarto);
                            res.DecayType = DecayType.Impulse;
                            // FONDO1 and FONDO2 are copied from source only when present.
                            var candidates = new SettoriDecadimento[] { SettoriDecadimento.Fondo, SettoriDecadimento.Fondo2 };
                            foreach (var candidate in candidates)
                            {
                                if(source.Valori.Settori.TryGetValue(candidate, out var setF))
                                {
                                    res.Valori.Settori.Add(candidate, setF);
                                }
                            }
                            // The upper bound of FindMax is exclusive, so passing fine + 1
                            // includes the last positive sample.
                            var maxData = FindMax(signal, startIndex, fine + 1);

                            res.Valori.Max = maxData.value;
                            var inizio = DateTime.MinValue;
                            var usedSet = new List<SettoriDecadimento>();
                            // The first sample below Max - Scarto sets the start; later samples
                            // set each sector once, when the level first falls below its
                            // DinamicaValue threshold. Unlike GetDecay, several sectors can be set
                            // on the same sample and rebounds never reset the start. For example,
                            // with Max 90 and Scarto 5, the start is the first sample below 85.
                            for (var i = maxData.maxId + 1; i <= fine; i++)
                            {
                                var Li = signal.Values[i][0];
                                var ti = signal.Timestamps[i];
                                if (inizio == DateTime.MinValue)
                                {
                                    if (Li < res.Valori.Max - this.Scarto)
                                    {
                                        inizio = ti;
                                        res.Valori.Start = Li;
                                    }
                                }
                                else
                                {
                                    foreach (var x in new SettoriDecadimento[] { SettoriDecadimento.EDT, SettoriDecadimento.T10, SettoriDecadimento.T20, SettoriDecadimento.T30, SettoriDecadimento.T60 })
                                    {
                                        if(!usedSet.Contains(x) &&  Li < res.Valori.DinamicaValue[x])
                                        {
                                            res.Valori.Settori[x] = new IntervalloDateTime(inizio, ti);
                                            usedSet.Add(x);
                                        }
                                    }
                                }
                            }
                            if (inizio != DateTime.MinValue)
                            {
                                // FONDO3 covers the series from its first sample to the decay
                                // start. The decay interval ends at the last positive sample, and
                                // a search that never found a start gives null.
                                res.Valori.Settori[SettoriDecadimento.Plateau] = new IntervalloDateTime(signal.Timestamps[0], inizio);
                                res.Intervallo = new IntervalloDateTime(inizio, signal.Timestamps[fine]);
                            }
                            else
                            {
                                res = null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Log.Error(ex);
                res = null;
            }
            _log.Log.Debug("End");
            return res;
        }

        /// <summary>
        /// Metodo per il calcolo del limiti del livello di fondo della banda selezionata
        /// </summary>
        /// <param name="signal">segnale da analizzare</param>
        /// <param name="band">banda di frequenza</param>
        /// <param name="masks">intervalli da escludere</param>
        /// <returns>indice della time history relativo al limite del fondo per la banda selezionata</returns>
        public (int iLimiteFondo, double residuoCumulato) GetBackwardIntegrationLimit(TimeHistory signal, int band, List<IntervalloDateTime> masks)
        {
            // Fallback when the band is outside the column range (Rank): the last index with zero
            // residual.
            var res = (signal.Count - 1, 0.0d);
            if (0 <= band && band < signal.Rank)
            {
                var th = signal.GetSingleValueTimehistory(band);
                var ls = new LundebyAlgorithm(th, null);
                // The Lundeby backward-integration limit is computed on the chosen band alone,
                // from index 0, leaving out the given masks.
                res = ls.GetBackwardIntegrationLimit(0, masks);
            }
            return res;
        }

        /// <summary>
        /// Metodo per determinare l'intervallo massimo del tempo di riverbero
        /// </summary>
        /// <param name="signal">time history</param>
        /// <param name="band">banda selezionata</param>
        /// <param name="decIntervallo">intervallo di decadimento</param>
        /// <param name="max">valore massimo del decadimento</param>
        /// <param name="decayType">tipologia del decadimento</param>
        /// <returns>intervallo massimo</returns>
        public (double massimo, IntervalloDateTime intervallo, double correlation) GetDinamicaMassima(TimeHistory signal, int band, IntervalloDateTime decIntervallo, double max, DecayType decayType, ReverberationSettings revSettings)
        {
            this.Log.Debug("Begin");
            // The end is extended by 500 ms as a tolerance before any strategy filters the series.
            var decIntervalloConTolleranza = new IntervalloDateTime(decIntervallo);
            decIntervalloConTolleranza.End = decIntervalloConTolleranza.End.AddMilliseconds(500);
            var res = (massimo: 0.0, intervallo: decIntervalloConTolleranza, correlation: 0.0);
            try
            {
                // An unrecognised strategy keeps the zero result over the extended interval.
                switch (revSettings.IdentificazioneDinamicaMax)
                {
                    case AlgoritmoIdentificazioneDinamicaMassima.CorrelazioneMax:
                        res = GetDinamicaMassimaViaCorrelazioneMax(signal, band, decIntervalloConTolleranza, max, decayType);
                        break;
                    case AlgoritmoIdentificazioneDinamicaMassima.DinamicaMax:
                        res = GetDinamicaMassimaViaDinamicaMax(signal, band, decIntervalloConTolleranza, max, decayType);
                        break;
                    case AlgoritmoIdentificazioneDinamicaMassima.MixedMode:
                        res = GetDinamicaMassimaViaMixedMode(signal, band, decIntervalloConTolleranza, max, decayType, revSettings.CorrelazioneMinima);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            Log.Debug("End");
            return res;
        }

        /// <summary>
        /// Metodo per il calcolo del tempo di riverbero in maniera dinamica
        /// </summary>
        /// <param name="decadimento">oggetto Decadimento utilizzato come cache per memorizzare i dati di decamento durante l'analisi</param>
        /// <param name="band">banda di frequenza</param>
        /// <param name="decayType">tipologia di decadimento</param>
        /// <param name="dinamica">indice di dinamica</param>
        /// <param name="x">ascissa dei punti che costituiscono le rette di regressione</param>
        /// <param name="y">ordinata dei punti che costituiscono le rette di regressione</param>
        public void CalcolaTempiDiRiverbero(Decadimento decadimento, double band, DecayType decayType, SettoriDecadimento dinamica, double[] x, double[] y)
        {
            _log.Log.Debug("Begin");
            // The sector needs both a threshold in DinamicaValue and an interval in Settori;
            // otherwise nothing is fitted or changed.
            if (decadimento != null &&
                decadimento.Valori.DinamicaValue.ContainsKey(dinamica) &&
                decadimento.Valori.Settori.ContainsKey(dinamica))
            {
                double intercetta, t60;
                // The decay start as an OLE Automation date is the reference abscissa passed to
                // the regression.
                var firstX = decadimento.Intervallo.Start.ToOADate();
                intercetta = firstX;
                // t60 carries the current T60Rev into Regressione by reference.
                t60 = decadimento.Valori.T60Rev;

                // Lines are keyed by band frequency, so fitting the same band again replaces its
                // earlier line.
                var retta = decadimento.DecayLine;
                if (retta.ContainsKey(band))
                {
                    retta.Remove(band);
                }
                retta.Add(band, RettaDiDecadimento.Regressione(x, y, firstX, ref t60));
                // Tmax is read before Start is replaced by the fitted value below.
                var tmax = decadimento.Valori.Tmax;
                // The start level becomes the line's value at the decay start time, not the
                // measured sample.
                decadimento.Valori.Start = retta[band].Y(decadimento.Intervallo.Start.ToOADate());
                if (decadimento.Valori.DinamicaValue.ContainsKey(SettoriDecadimento.Tmax))
                {
                    // The dynamic range is recomputed from the fitted start, for example Start 82
                    // and Tmax 30 give 52.
                    decadimento.Valori.DinamicaMax = decadimento.Valori.Start - tmax;
                }
            }
            _log.Log.Debug("End");
        }

        /// <summary>
        /// Questo metodo effettua la classificazione della tipologia di decadimento.
        /// </summary>
        public DecayType IdentifyTypeDecay(TimeHistory th, double[] bands)
        {
            Log.Debug("Begin");
            DecayType res = DecayType.None;
            try
            {
                if (th?.Count > 0)
                {
                    // The bands are merged into one wideband series first, so one type is chosen
                    // for the whole recording.
                    TimeHistory th2 = th.GetWideBand(bands);
                    double ValoreMax = th2.FirstValues.Max();
                    int idValoreMax = th2.FirstValues.IndexOf(ValoreMax);
                    // A decay is classified only if some sample at least two positions after the
                    // maximum falls more than 25 dB below it; otherwise the result stays NONE.
                    double soglia = ValoreMax - 25;
                    if (th2.Values.Skip(idValoreMax + 2).FirstOrDefault(v => v[0] < soglia) != null)
                    {
                        (DateTime Tlast, int index) = th2.GetLastTimestampFromValue(ValoreMax - 5, 0, true, -1);
                        if (index >= 0)
                        {
                            // The level one second before the timestamp returned for ValoreMax - 5
                            // decides the type. More than 25 dB under the maximum gives IMPULSE,
                            // otherwise SINGLE. For example, a 95 maximum with 65 a second earlier
                            // gives IMPULSE, while 80 gives SINGLE.
                            DateTime ts = Tlast.AddSeconds(-1);
                            double[] f = th2[ts];
                            res = (ValoreMax - f[0] > 25) ? DecayType.Impulse : DecayType.Source;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the result stays NONE.
                Log.Error(ex);
            }
            Log.Debug("End");
            return res;
        }

        public Decadimento DecadimentoByIntervallo(IntervalloDateTime intervallo)
        {
            // Wraps a known interval in a decay that uses the current Scarto.
            return new Decadimento(this.Scarto) { Intervallo = intervallo };
        }

        #region Private Methods

        private Decadimento GetCachedDecadimento(TimeHistory signal, SettoriDecadimento dinamica, DecayType decayType)
        {
            // Looks up the dictionary picked by decay type, then the entry by series name and
            // sector; null if either level is missing.
            var dec = decayType == DecayType.Impulse ? DecadimentiPerThPerDinamicaImpulse.GetValueOrDefault(signal.Name) : DecadimentiPerThPerDinamica.GetValueOrDefault(signal.Name);
            Decadimento res = null;
            if (dec != null)
            {
                res = dec.GetValueOrDefault(dinamica);
            }
            return res;
        }

        /// <summary>
        /// Metodo che memorizza in cache il calcolo del tempo di riverbero in quanto computazionalmente costoso
        /// </summary>
        /// <param name="signal">segnale sul quale viene eseguito il calcolo del tempo di riverbero</param>
        /// <param name="dinamica">dinamica di riferimento sulla quale viene eseguito il calcolo del tempo di riverbero</param>
        /// <param name="decayType">tipologia del decadimento</param>
        private Decadimento CacheDecadimento(TimeHistory signal, SettoriDecadimento dinamica, DecayType decayType)
        {
            Log.Debug("Begin");
            Decadimento res;
            try
            {
                // The decay is always computed afresh here, and only results with an interval are
                // stored.
                res = GetSingleDecayIntervals(signal, decayType);
                var cache = decayType == DecayType.Impulse ? DecadimentiPerThPerDinamicaImpulse : DecadimentiPerThPerDinamica;
                if (res?.Intervallo != null)
                {
                    // Entries are keyed by signal.Name, so two series with the same name share one
                    // slot; an existing entry for the same sector is overwritten.
                    if (cache.ContainsKey(signal.Name))
                    {
                        var sector = cache[signal.Name];
                        if (sector.ContainsKey(dinamica))
                        {
                            sector[dinamica] = res;
                        }
                        else
                        {
                            sector.Add(dinamica, res);
                        }
                    }
                    else
                    {
                        cache.Add(signal.Name, new Dictionary<SettoriDecadimento, Decadimento> { { dinamica, res } });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // A failure returns null and leaves the dictionaries as they were before the
                // failing step.
                res = null;
            }

            Log.Debug("End");
            return res;
        }

        private (IntervalloDateTime decIntervallo, int maxPos, ValoriDecadimento valori) GetDecay(TimeHistory signal, int fondo1, int fondo2)
        {
            // Defaults returned when the bounds are invalid: an empty interval, maxPos at fondo1
            // and no sectors.
            var res = (decIntervallo: new IntervalloDateTime(), maxPos: fondo1, valori: new ValoriDecadimento(this.Scarto));
            var settori = new List<SettoriDecadimento>();
            // Requires 0 <= fondo1 <= fondo2 < Count. The maximum is looked for in [fondo1,
            // fondo2), and the scan covers the samples after it up to fondo2, not included.
            if (0 <= fondo1 && fondo1 <= fondo2 && fondo2 < signal.Count)
            {
                res.decIntervallo.Start = DateTime.MinValue;
                res.decIntervallo.End = signal.Timestamps[fondo2];
                var resMax = FindMax(signal, fondo1, fondo2);
                res.valori.Max = resMax.value;
                res.maxPos = -1;
                // limit counts consecutive flat samples, judged against the mean of the previous
                // checkDist (10) samples.
                var limit = 0;
                var checkDist = 10;
                for (int i = resMax.maxId + 1; i < fondo2; i++)
                {
                    var Li = signal.Values[i][0];
                    var ti = signal.Timestamps[i];
                    var medA_1 = 0.0;
                    // The window mean is computed only more than 10 samples past the maximum;
                    // before that medA_1 stays 0, which turns off the flat test below.
                    if (i - resMax.maxId > checkDist)
                    {
                        medA_1 = signal.Values.Skip(i - checkDist).Take(checkDist).Select(v => v[0]).ToArray().MediadB();
                    }
                    // The first sample below Max - Scarto with no current start opens a candidate
                    // decay.
                    if (Li < res.valori.Max - this.Scarto && (res.maxPos == -1))
                    {
                        res.decIntervallo.Start = signal.Timestamps[i];
                        res.maxPos = i;
                        res.valori.Start = Li;
                    }
                    else if (Li >= res.valori.Max - this.Scarto || limit >= 3)
                    {
                        res.decIntervallo.Start = DateTime.MinValue;
                        res.maxPos = -1;
                        settori.Clear();
                        limit = 0;
                    }
                    else
                    {
                        // The else-if chain sets at most one sector per sample, in the order EDT,
                        // T10, T20, T30, T60. So a sample already below both the EDT and T10
                        // thresholds records only EDT, and T10 waits for a later sample. Each
                        // interval runs from the candidate start to the crossing time.
                        if (Li < res.valori.EDT && !settori.Contains(SettoriDecadimento.EDT))
                        {
                            if (res.valori.Settori.ContainsKey(SettoriDecadimento.EDT))
                            {
                                res.valori.Settori.Remove(SettoriDecadimento.EDT);
                            }

                            res.valori.Settori.Add(SettoriDecadimento.EDT, new IntervalloDateTime(res.decIntervallo.Start, ti));
                            settori.Add(SettoriDecadimento.EDT);
                        }
                        else if (Li < res.valori.T10 && !settori.Contains(SettoriDecadimento.T10))
                        {
                            if (res.valori.Settori.ContainsKey(SettoriDecadimento.T10))
                            {
                                res.valori.Settori.Remove(SettoriDecadimento.T10);
                            }
                            res.valori.Settori.Add(SettoriDecadimento.T10, new IntervalloDateTime(res.decIntervallo.Start, ti));
                            settori.Add(SettoriDecadimento.T10);
                        }
                        else if (Li < res.valori.T20 && !settori.Contains(SettoriDecadimento.T20))
                        {
                            if (res.valori.Settori.ContainsKey(SettoriDecadimento.T20))
                            {
                                res.valori.Settori.Remove(SettoriDecadimento.T20);
                            }
                            res.valori.Settori.Add(SettoriDecadimento.T20, new IntervalloDateTime(res.decIntervallo.Start, ti));
                            settori.Add(SettoriDecadimento.T20);
                        }
                        else if (Li < res.valori.T30 && !settori.Contains(SettoriDecadimento.T30))
                        {
                            if (res.valori.Settori.ContainsKey(SettoriDecadimento.T30))
                            {
                                res.valori.Settori.Remove(SettoriDecadimento.T30);
                            }
                            res.valori.Settori.Add(SettoriDecadimento.T30, new IntervalloDateTime(res.decIntervallo.Start, ti));
                            settori.Add(SettoriDecadimento.T30);
                        }
                        else if (Li < res.valori.T60 && !settori.Contains(SettoriDecadimento.T60))
                        {
                            if (res.valori.Settori.ContainsKey(SettoriDecadimento.T60))
                            {
                                res.valori.Settori.Remove(SettoriDecadimento.T60);
                            }
                            res.valori.Settori.Add(SettoriDecadimento.T60, new IntervalloDateTime(res.decIntervallo.Start, ti));
                            settori.Add(SettoriDecadimento.T60);
                        }
                    }
                    // A sample counts as flat when the last 10 samples have a positive mean, the
                    // level is above that mean minus 0.2 dB, and it is within 10 dB of the
                    // maximum. For example, maximum 90, mean 84.0 and Li 83.9 count. The reset
                    // checks limit before this update, so the reset falls on the next sample after
                    // the third flat one.
                    if (medA_1 > 0 && medA_1 - 0.2 < Li && resMax.value - Li < 10)
                    {
                        limit++;
                    }
                    else
                    {
                        limit = 0;
                    }
                }
            }
            return res;
        }

        private (int maxId, double value) FindMax(TimeHistory signal, int fondo1, int fondo2)
        {
            (int maxId, double value) res = (fondo1, signal.Values[fondo1][0]);
            for (int i = fondo1 + 1; i < fondo2; i++)
            {
                var Li = signal.Values[i][0];
                if (Li > res.value)
                {
                    res.value = Li;
                    res.maxId = i;
                }
            }
            return res;
        }

        private double EstimateNoiseLevel(TimeHistory th, double startPoint = 0, RettaDiDecadimento rd = null)
        {
            // By default the noise is the dB mean of the last 10% of the series. For example,
            // Count 100 gives samples 90 to 98, because the range end Count - 1 is exclusive.
            int startIndex = (int)Math.Floor(th.Count * 0.9);
            if (rd != null && startPoint > 0)
            {
                // With a line and a start point, the level just after that time is found. The
                // window then begins at the first sample in the whole series above that level
                // minus 5 dB.
                var index = Array.IndexOf(th.Timestamps, th.Timestamps.FirstOrDefault(ts => ts.ToOADate() > startPoint));
                double startPointVal = th.Values[index][0];
                startIndex = th.FirstValues.IndexOf(th.FirstValues.FirstOrDefault(v => v > startPointVal - 5));
            }
            double res = 0.0;
            // A start index of 0 or outside the series gives 0.
            if (0 < startIndex && startIndex < th.Count)
            {
                res = th.FirstValues.Take(startIndex..(th.Count - 1)).ToArray().MediadB();
            }
            return res;
        }

        private (double massimo, IntervalloDateTime intervallo, double correlation) GetDinamicaMassimaViaDinamicaMax(TimeHistory th, int band, IntervalloDateTime decIntervalloConTolleranza, double max, DecayType decayType)
        {
            this.Log.Debug("Begin");
            var res = (massimo: 0.0, intervallo: decIntervalloConTolleranza, correlation: 0.0);
            try
            {
                // The whole extended decay interval is used; only the strength of the time-level
                // correlation is judged.
                var thSelect = th.Filtra(decIntervalloConTolleranza, false, false);
                if (thSelect?.Count > 0)
                {
                    var timestamps = thSelect.Timestamps.Select(ts => ts.ToOADate()).ToArray();
                    var values = (thSelect.Rank == 1 ? thSelect : thSelect.GetSingleValueTimehistory(band)).FirstValues.ToArray();
                    // Absolute value, so a falling decay with a strong negative correlation scores
                    // near 1.
                    res.correlation = Math.Abs(FunzioniMatematiche.Correlation(timestamps, values));

                    // massimo is the drop from the decay maximum to the level of the last sample
                    // in the window.
                    res.massimo = max - values.Last();
                    res.intervallo = decIntervalloConTolleranza;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            Log.Debug($"End: {res:F1}");
            return res;
        }

        private (double massimo, IntervalloDateTime intervallo, double correlation) GetDinamicaMassimaViaCorrelazioneMax(TimeHistory th, int band, IntervalloDateTime decIntervalloConTolleranza, double max, DecayType decayType)
        {
            this.Log.Debug("Begin");
            var res = (massimo: 0.0, intervallo: decIntervalloConTolleranza, correlation: 0.0);

            // Inseriamo un oggetto per il caso problematico di sotto soglia
            var sotLimitRes = (massimo: 0.0, intervallo: decIntervalloConTolleranza, correlation: 0.0);
            const int minWindowPoints = 5;

            try
            {
                // For impulse decays, samples after the last positive level are cut off first, so
                // trailing non-positive samples do not enter the windows.
                if(decayType == DecayType.Impulse)
                {
                    var limitTime = th.FirstValues.LastIndexOf(th.FirstValues.LastOrDefault(v => v > 0));
                    th = th.Filtra(0, limitTime + 1, true);
                }

                var thSelect = th.Filtra(decIntervalloConTolleranza, false, false);
                // The level band always has its top at max - Scarto; its width starts at
                // intervalStep (10 dB) and grows by 1 dB per pass.
                var opLim = max - this.Scarto;

                int intervalStep = 10;

                int timesExtended = 0;
                int extensionStep = intervalStep + timesExtended;

                DateTime startingStop = decIntervalloConTolleranza.Start;


                if (thSelect?.Count > 0)
                {
                    // The width grows while the band's lower edge stays above 0 and the width is
                    // at most 60 - Scarto. For example, max 90 and Scarto 5 give bands from [75,
                    // 85] to [30, 85], at most 46 passes.
                    while (opLim - extensionStep > 0 && extensionStep <= 60 - this.Scarto)
                    {
                        var currentBand = thSelect.Rank > 1 ? band : 0;
                        var (tsSup, tsInf) = thSelect.FiltraDesc(startingStop, currentBand, opLim - extensionStep, opLim);
                        // A negative index means no samples fall in the band, so wider bands are
                        // not tried.
                        if (tsSup < 0 || tsInf < 0)
                        {
                            break;
                        }
                        // The index range is inclusive of tsSup, so each window holds tsSup -
                        // tsInf + 1 points.
                        var timestamps = thSelect.Timestamps.Select(ts => ts.ToOADate()).Take(tsInf..(tsSup + 1)).ToArray();
                        var values = (thSelect.Rank == 1 ? thSelect : thSelect.GetSingleValueTimehistory(band)).FirstValues.Take(tsInf..(tsSup + 1)).ToArray();
                        var correlation = Math.Abs(FunzioniMatematiche.Correlation(timestamps, values));
                        // Windows with fewer than 5 points are kept only as a fallback candidate,
                        // so a few samples cannot win with a spurious high correlation.
                        if(values.Length<minWindowPoints && correlation >= sotLimitRes.correlation)
                        {
                            sotLimitRes.correlation = correlation;
                            sotLimitRes.massimo = extensionStep;
                            sotLimitRes.intervallo.End = thSelect.Timestamps[tsSup];
                        }

                        // Ties go to the wider band because of >=. The result's massimo is the
                        // band width in dB, and its end is the last sample of that window.
                        // Reaching the series' last sample stops the search.
                        if (values.Length >= minWindowPoints && correlation >= res.correlation)
                        {
                            res.correlation = correlation;
                            res.massimo = extensionStep;
                            res.intervallo.End = thSelect.Timestamps[tsSup];
                            if(tsSup==thSelect.Count - 1)
                            {
                                break;
                            }
                        }
                        timesExtended++;
                        extensionStep = intervalStep + timesExtended;
                    }

                    // If no window of 5 or more points scored above 0, the best short window is
                    // used instead of a zero result.
                    if(res.correlation==0)
                    {
                        res = sotLimitRes; // per evitare il blocco del calcolo
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            this.Log.Debug($"End: {res:F1}");
            return res;
        }

        private (double massimo, IntervalloDateTime intervallo, double correlation) GetDinamicaMassimaViaMixedMode(TimeHistory th, int band, IntervalloDateTime decIntervalloConTolleranza, double max, DecayType decayType, double correlazioneMin)
        {
            this.Log.Debug("Begin");
            var res = (massimo: 0.0, intervallo: decIntervalloConTolleranza, correlation: 0.0);
            try
            {
                // The cheap whole-window fit runs first. Only if its absolute correlation is below
                // correlazioneMin does the band-widening search run. For example, 0.93 against a
                // 0.95 minimum triggers the search.
                res = GetDinamicaMassimaViaDinamicaMax(th, band, decIntervalloConTolleranza, max, decayType);
                if (res.correlation < correlazioneMin)
                {
                    res = GetDinamicaMassimaViaCorrelazioneMax(th, band, decIntervalloConTolleranza, max, decayType);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            this.Log.Debug($"End: {res.massimo:F1}");
            return res;
        }
        #endregion Private Methods
    }
}

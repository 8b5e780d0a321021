/*
 * Derives per-band statistics from a time history of spectra, where each value row is one spectrum
 * and each column one band. Overloads that take a TimeHistory first cut it down with Filtra, then
 * pass its timestamps and rows to the array overloads that do the per-band scan; an empty cut
 * returns an empty dictionary. The minimum sonogram starts from a zero-filled series and, for each
 * interval, fills it point by point, either updating the previous row or recomputing a full window
 * minimum. Weighted overall levels are summed as energy for dB and linearly for pascal.
 */
using MiriLia.NsUtility;
using MiriLia.NsModules.Db;
using static MiriLia.NsUtility.FunzioniMatematiche;

namespace MiriLia.NsModules
{
    public class SpettriMedi : BaseLogged
    {
        /// <summary>
        /// Keeps only the points Filtra selects for the intervals, then returns minimum, maximum,
        /// arithmetic mean and, for dB, the InverseLog10-based mean spectra over them, skipping
        /// masked timestamps. Exceptions are logged and rethrown.
        /// </summary>
        public static Dictionary<SpettriMediEnum, List<(DateTime, double, int)>> GetSpettri(TimeHistory serie,
            List<IntervalloDateTime> intervalli, List<double> bands, UnitàDiMisura um,
            List<IntervalloDateTime> maschere, Dictionary<double, double> ponderazione = null)
        {
            log.Debug("Begin");
            var Ret = new Dictionary<SpettriMediEnum, List<(DateTime, double, int)>>();
            try
            {
                // Filtro gli intervalli
                var ThistoryIn = serie.Filtra(intervalli, true);

                // ?.Count > 0 is false for both a null and an empty result, so Ret then stays a
                // dictionary with no keys at all.
                if (ThistoryIn?.Count > 0)
                    Ret = GetSpettri(bands, ThistoryIn.Timestamps, ThistoryIn.Values, um, maschere, ponderazione);
            }
            catch (Exception e)
            {
                log.Error(e);
                throw;
            }

            log.Debug("End");
            return Ret;
        }

        /// <summary>
        /// Same as the interval overload, but the points come from the window of numPoints at
        /// startPoint that Filtra returns, with avanti passed through to it.
        /// </summary>
        public static Dictionary<SpettriMediEnum, List<(DateTime, double, int)>> GetSpettri(TimeHistory serie,
            int startPoint, int numPoints, List<double> bands, UnitàDiMisura um, bool avanti,
            List<IntervalloDateTime> maschere, Dictionary<double, double> ponderazione = null)
        {
            log.Debug("Begin");
            var Ret = new Dictionary<SpettriMediEnum, List<(DateTime, double, int)>>();
            try
            {
                // Filtro gli intervalli
                var ThistoryIn = serie.Filtra(startPoint, numPoints, avanti);

                if (ThistoryIn?.Count > 0)
                    Ret = GetSpettri(bands, ThistoryIn.Timestamps, ThistoryIn.Values, um, maschere, ponderazione);
            }
            catch (Exception e)
            {
                log.Error(e);
                throw;
            }

            log.Debug("End");
            return Ret;
        }

        /// <summary>
        /// Window variant that returns only the Minimo entry, with one tuple per band.
        /// </summary>
        public static Dictionary<SpettriMediEnum, List<(DateTime, double, int)>> GetSpettroMinimo(TimeHistory serie,
            int startPoint, int numPoints, List<double> bands, UnitàDiMisura um, bool avanti, List<IntervalloDateTime> maschere, Dictionary<double, double> ponderazione = null)
        {
            log.Debug("Begin");
            var Ret = new Dictionary<SpettriMediEnum, List<(DateTime, double, int)>>();
            try
            {
                // Filtro gli intervalli
                var ThistoryIn = serie.Filtra(startPoint, numPoints, avanti);

                if (ThistoryIn?.Count > 0)
                    Ret = GetSpettroMinimo(bands, ThistoryIn.Timestamps, ThistoryIn.Values, um,  ponderazione);
            }
            catch (Exception e)
            {
                log.Error(e);
                throw;
            }

            log.Debug("End");
            return Ret;
        }

        /// <summary>
        /// Scans each band column over all points; a Minimo or Massimo tuple holds the time of the
        /// extreme, its value and its row position within these arrays. Media and MediaInterna
        /// tuples carry DateTime.MinValue and -1 because they belong to no single point. All four
        /// keys are always added, but MediaInterna stays empty unless um is dB.
        /// </summary>
        public static Dictionary<SpettriMediEnum, List<(DateTime, double, int)>> GetSpettri(List<double> bands, DateTime[] timestamps, double[][] values, UnitàDiMisura um, List<IntervalloDateTime> maschere, Dictionary<double, double> ponderazione = null)
        {
            log.Debug("Begin");
            var Ret = new Dictionary<SpettriMediEnum, List<(DateTime, double, int)>>();
            try
            {

                var OutputMin = new List<(DateTime, double, int)>();
                var OutputMax = new List<(DateTime, double, int)>();
                var OutputMed = new List<(DateTime, double, int)>();
                var OutputInternalMed = new List<(DateTime, double, int)>();

                for (int b = 0; b < bands.Count; b++)
                {
                    // These start values make the first unmasked point replace both extremes.
                    double Min = double.MaxValue;
                    var TMin = DateTime.MinValue;

                    double Max = double.MinValue;
                    var TMax = DateTime.MinValue;

                    double Med = 0.0;
                    double MedInternal = 0.0;

                    int IndexMin = 0;
                    int IndexMax = 0;
                    // Masked points are counted per band so the means divide only by the points
                    // actually used.
                    int numMasked = 0;

                    for (int t = 0; t < timestamps.Length; t++)
                    {
                        if (IntervalloDateTime.PointIn(maschere, timestamps[t]))
                        {
                            numMasked++;
                            continue;
                        }
                        var val = values[t][b];

                        // The weighting is looked up by the band's frequency value, not its index,
                        // so ponderazione needs a key for every band or a KeyNotFoundException is
                        // thrown; in dB it is an added correction, otherwise a multiplying factor.
                        if (ponderazione != null)
                        {
                            if (um == UnitàDiMisura.UDM_dB)
                                val += ponderazione[bands[b]];
                            else
                                val *= ponderazione[bands[b]];
                        }

                        // Med is the plain sum of the values; MedInternal sums InverseLog10(val /
                        // 10), and after the loop 10·log10 of its mean gives the MediaInterna
                        // value.
                        Med += val;
                        if (um == UnitàDiMisura.UDM_dB)
                            MedInternal += InverseLog10(val / 10.0);

                        // Strict comparisons keep the earliest point when several share the
                        // extreme value.
                        if (val < Min)
                        {
                            Min = val;
                            TMin = timestamps[t];
                            IndexMin = t;
                        }
                        if (val > Max)
                        {
                            Max = val;
                            TMax = timestamps[t];
                            IndexMax = t;
                        }
                    }

                    int NumeroEffettivo = timestamps.Length - numMasked;
                    // If every point is masked no tuple is added for this band, so the lists can
                    // be shorter than bands and their positions then no longer match band indices.
                    if (NumeroEffettivo > 0)
                    {
                        OutputMin.Add((TMin, Min, IndexMin));
                        OutputMax.Add((TMax, Max, IndexMax));
                        OutputMed.Add((DateTime.MinValue, Med / NumeroEffettivo, -1));

                        if (um == UnitàDiMisura.UDM_dB)
                        {
                            OutputInternalMed.Add((DateTime.MinValue, 10.0 * Math.Log10(MedInternal / NumeroEffettivo), -1));
                        }
                    }
                }

                Ret.Add(SpettriMediEnum.Minimo, OutputMin);
                Ret.Add(SpettriMediEnum.Massimo, OutputMax);
                Ret.Add(SpettriMediEnum.Media, OutputMed);
                Ret.Add(SpettriMediEnum.MediaInterna, OutputInternalMed);
            }
            catch (Exception e)
            {
                log.Error(e);
                throw;
            }

            return Ret;
        }

        /// <summary>
        /// Minimum per band over every point, with no mask test. With no timestamps each band still
        /// gets a tuple of DateTime.MinValue, double.MaxValue and position 0.
        /// </summary>
        public static Dictionary<SpettriMediEnum, List<(DateTime, double, int)>> GetSpettroMinimo(List<double> bands, DateTime[] timestamps, double[][] values, UnitàDiMisura um, Dictionary<double, double> ponderazione = null)
        {
            log.Debug("Begin");
            var Ret = new Dictionary<SpettriMediEnum, List<(DateTime, double, int)>>();
            try
            {

                var OutputMin = new List<(DateTime, double, int)>();

                for (int b = 0; b < bands.Count; b++)
                {
                    double Min = double.MaxValue;
                    var TMin = DateTime.MinValue;

                    int IndexMin = 0;

                    for (int t = 0; t < timestamps.Length; t++)
                    {

                        var val = values[t][b];

                        if (ponderazione != null)
                        {
                            if (um == UnitàDiMisura.UDM_dB)
                                val += ponderazione[bands[b]];
                            else
                                val *= ponderazione[bands[b]];
                        }

                        if (val < Min)
                        {
                            Min = val;
                            TMin = timestamps[t];
                            IndexMin = t;
                        }

                    }
                    OutputMin.Add((TMin, Min, IndexMin));

                }

                Ret.Add(SpettriMediEnum.Minimo, OutputMin);

            }
            catch (Exception e)
            {
                log.Error(e);
                throw;
            }

            return Ret;
        }

        /// <summary>
        /// Returns a series aligned with param.Serie: it is given the same Timestamps array, and
        /// Period comes from Omc.period. Every row starts as a zero spectrum with one entry per
        /// band in Omc.bands; only points inside param.Intervalli are then overwritten, so rows
        /// outside every interval stay zero.
        /// </summary>
        public static TimeHistory CalcolaSonogrammaDeiMinimi(SpettroDeiMinimiParam param, List<IntervalloDateTime> maschere)
        {
            log.Debug("Begin");
            var Ret = new TimeHistory();
            try
            {
                // Fisso il serieDeiMinimi
                Ret = new TimeHistory(param.Serie?.Count ?? 0)
                {
                    Period = param.Omc?.period ?? 0.0,
                };

                var noneBand = param.Omc?.bands.Select(b => 0.0).ToArray() ?? Array.Empty<double>();
                Ret.Timestamps = param.Serie?.Timestamps;

                for (int i = 0; param.Serie?.Count > i; i++)
                {
                    // ToArray gives each row its own array; a shared noneBand would let the
                    // in-place band writes of VerificaNuovoMinimo change every row at once.
                    Ret.Values[i] = noneBand.ToArray();
                }

                // Intervals are applied one after another to the same Ret, so a later interval
                // rewrites any rows it shares with an earlier one.
                if (param.Intervalli != null)
                    foreach (var item in param.Intervalli)
                    {
                        CalcolaSonogrammaDeiMinimi(Ret, param, item, maschere, param.UnitàDiMisura);
                    }
            }
            catch (Exception e)
            {
                log.Error(e);
                throw;
            }

            log.Debug("End");
            return Ret;
        }

        /// <summary>
        /// Builds a copy of param.Serie in which a band value survives only where VerificaSpicco
        /// finds it standing out from its neighbours by at least ValoreSpicco; every other value is
        /// 0. Timestamps are copied into a new array here.
        /// </summary>
        public static TimeHistory FiltraSonogramma(FiltriSonogrammaParam param)
        {
            // Fisso il serieSpettriFiltrati
            var Ret = new TimeHistory
            {
                Period = param.Serie?.Period ?? 0.0,
                Timestamps = new DateTime[param.Serie?.Timestamps.Length ?? 0],
                Values = new double[param.Serie?.Timestamps.Length ?? 0][],
                ValoreSpicco = param.ValoreSpicco
            };

            var noneBand = param.Bands?.Select(b => 0.0).ToArray() ?? Array.Empty<double>();

            for (int i = 0; param.Serie?.Timestamps.Length > i; i++)
            {
                DateTime time = param.Serie.Timestamps[i];
                Ret.Timestamps[i] = time;
                // A fresh zero row per point, filled in place by VerificaSpicco.
                Ret.Values[i] = noneBand.ToArray();
                VerificaSpicco(param, Ret, i);
            }

            return Ret;
        }

        /// <summary>
        /// Turns one spectrum (valoriSingoli, one value per band) into overall A, C, Z and
        /// user-weighted values. frequenzeUser is sorted in place, which changes the caller's list,
        /// so its first two entries are ascending for the range test. Pascal goes to the linear
        /// summation; dB and any other unit go to the energy summation.
        /// </summary>
        public static GlobaliPonderati CalcolaGlobali(List<double> valoriSingoli, List<double> bands, Dictionary<string, Ponderazione> ponderazioni, Dictionary<string, bool> abilitati, List<int> frequenzeUser, string pondUser, UnitàDiMisura um, ScalaGrafica sg, bool pieno)
        {
            frequenzeUser.Sort();
            GlobaliPonderati ret = new GlobaliPonderati(abilitati, pieno);

            switch (um)
            {
                case UnitàDiMisura.UDM_dB:
                    ret = CalcolaGlobalidB(valoriSingoli, bands, ponderazioni, frequenzeUser, pondUser, ret);
                    break;
                case UnitàDiMisura.UDM_Pa:
                    ret = CalcolaGlobaliPa(valoriSingoli, bands, ponderazioni, frequenzeUser, pondUser, ret, sg);
                    break;
                default:

                    ret = CalcolaGlobalidB(valoriSingoli, bands, ponderazioni, frequenzeUser, pondUser, ret);
                    break;
            }


            return ret;
        }

        #region Private methods

        /// <summary>
        /// Keeps a band's value in row idxValue only if it exceeds each neighbour by at least
        /// ValoreSpicco: band 0 looks only at band 1, the last band only at the one before, the
        /// others at both. Example with ValoreSpicco 5 and row [50, 62, 55]: only band 1 is kept,
        /// since 62 − 50 = 12 and 62 − 55 = 7. Band 0 always reads band 1, so rows need at least
        /// two bands.
        /// </summary>
        private static void VerificaSpicco(FiltriSonogrammaParam param, TimeHistory ret, int idxValue)
        {
            for (int i = 0; i < param.Bands.Count; i++)
            {
                // CASO 1° BANDA CHE VIENE VISUALIZZATO QUALORA SUPERA
                // LA SOGLIA RISPETTO ALLA SUCCESSIVA
                if ((i == 0) && (param.Serie.Values[idxValue][i] -
                    param.Serie.Values[idxValue][i + 1] >= param.ValoreSpicco))
                {
                    ret.Values[idxValue][i] = param.Serie.Values[idxValue][i];
                }
                // CASO ULTIMA BANDA (CHE VIENE VISUALIZZATO QUALORA
                // SUPERA LA SOGLIA RISPETTO ALLA INFERIORE
                else if ((i == param.Bands.Count - 1) && param.Serie.Values[idxValue][i] -
                    param.Serie.Values[idxValue][i - 1] >= param.ValoreSpicco)
                {
                    ret.Values[idxValue][i] = param.Serie.Values[idxValue][i];
                }
                // CASO I BANDA NEL MEZO (CHE VIENE VISUALIZZATO QUALORA
                // SUPERA LA SOGLIA RISPETTO ALLA SUCCESSIVA
                else if ((0 < i && i < param.Bands.Count - 1) && param.Serie.Values[idxValue][i] -
                    param.Serie.Values[idxValue][i - 1] >= param.ValoreSpicco && param.Serie.Values[idxValue][i] -
                    param.Serie.Values[idxValue][i + 1] >= param.ValoreSpicco)
                {
                    ret.Values[idxValue][i] = param.Serie.Values[idxValue][i];
                }
            }
        }

        /// <summary>
        /// Fills serieDeiMinimi in place for one interval. Each point from startTime up to the
        /// interval end gets a minimum spectrum, either a full window minimum from GetSpettroMinimo
        /// or an update of the previous row by VerificaNuovoMinimo. indexMin holds one position per
        /// band for the current minimum, and an empty list means the next point recomputes the
        /// whole window.
        /// </summary>
        private static TimeHistory CalcolaSonogrammaDeiMinimi(TimeHistory serieDeiMinimi, SpettroDeiMinimiParam param, IntervalloDateTime i, List<IntervalloDateTime> maschere, UnitàDiMisura um)
        {
            // Durata in milliseconds divided by Omc.period: 1 s with a period of 100 gives 10
            // points per window; the cast drops any fraction.
            int numPointsPerPeriod = (int)(param.Durata.TotalMilliseconds / param.Omc.period);
            // Inizializzo il vettore degli indici dei minimi
            List<int> indexMin = new List<int>();
            // Without UseAllTimeStamps the first Durata of the interval is skipped, so output
            // begins one window length after i.Start.
            DateTime startTime = param.UseAllTimeStamps ? i.Start : i.Start + param.Durata;

            // The loop stops at the first timestamp not before i.End, which relies on timestamps
            // being in ascending order.
            for (int index = 0; index < serieDeiMinimi.Timestamps.Length && serieDeiMinimi.Timestamps[index] < i.End; index++)
            {
                if (serieDeiMinimi.Timestamps[index] < startTime)
                    continue;

                if (IntervalloDateTime.PointIn(maschere, serieDeiMinimi.Timestamps[index]))
                {
                    // A masked point leaves its row as it was and clears indexMin, so the next
                    // unmasked point gets a full window minimum instead of an update from the row
                    // before.
                    indexMin.Clear();
                    continue;
                }

                // Verifico se il minimo rilevato in precedenza non sia superato
                // da quello iesimo. 
                if (indexMin.Count > 0)
                    VerificaNuovoMinimo(serieDeiMinimi, param, numPointsPerPeriod, index, indexMin);
                else
                {
                    // Calcolo il minimo dello spettro con il numero di punti del periodo di calcolo
                    var min = GetSpettroMinimo(param.Serie, index, numPointsPerPeriod, param.Omc.bands, um, param.UseAllTimeStamps, maschere);

                    // An empty result means Filtra gave no points for this window; the rest of the
                    // interval is then left unchanged.
                    if (min.Count == 0)
                        break;

                    // Each band's window-relative position is offset by index before being kept in
                    // indexMin for later comparison.
                    serieDeiMinimi.Values[index] = min[SpettriMediEnum.Minimo].Select(s => s.Item2).ToArray();
                    indexMin = min[SpettriMediEnum.Minimo].Select(s => s.Item3 + index).ToList();
                }

                // Se l'indice del minimo non viene aggiornato allora hanno trovato un nuovo minimo 
                // anche in questo punto
                if (indexMin.Min() == index)
                    indexMin = new List<int>();
            }

            return serieDeiMinimi;
        }

        /// <summary>
        /// Builds row index from row index − 1 band by band, lowering a band only when the new
        /// sample is smaller and then recording pos as that band's minimum position. With
        /// UseAllTimeStamps the new sample is the last point of the forward window (index 20 with
        /// 10 points per window gives pos 29); otherwise it is the point itself. Past the series
        /// end the previous row is reused, so nothing changes. index must be at least 1, and
        /// indexMin needs one entry per band.
        /// </summary>
        private static void VerificaNuovoMinimo(TimeHistory serieDeiMinimi, SpettroDeiMinimiParam param, int numPointsPerPeriod, int index, List<int> indexMin)
        {
            int pos = param.UseAllTimeStamps ? index + numPointsPerPeriod - 1 : index;
            double[] values = pos < param.Serie.Count ? param.Serie.Values[pos] : serieDeiMinimi.Values[index - 1];

            for (int i = 0; i<param.Omc.bands.Count; i++)
            {
                serieDeiMinimi.Values[index][i] = serieDeiMinimi.Values[index - 1][i];
                // -----------------------------------
                // CONTROLLO SUI MINIMI
                // -----------------------------------

                if (values[i] < serieDeiMinimi.Values[index - 1][i])
                {
                    serieDeiMinimi.Values[index][i] = values[i];
                    indexMin[i] = pos;
                }
            }
        }

        /// <summary>
        /// Energy summation: each band level, plus the curve correction for A, C or the user
        /// weighting, becomes 10^(L/10) and is added up, and each positive sum is turned back with
        /// 10·log10. Example: two unweighted bands at 60 dB give 2·10^6, so Z is 63.0 dB. A band
        /// absent from a curve counts as negative infinity and adds nothing to that sum.
        /// ponderazioni must contain A and C, and pondUser too unless it is Z.
        /// </summary>
        private static GlobaliPonderati CalcolaGlobalidB(List<double> valoriSingoli, List<double> bands, Dictionary<string, Ponderazione> ponderazioni, List<int> frequenzeUser, string pondUser, GlobaliPonderati ret)
        {
            for (int i = 0; i < bands.Count; i++)
            {
                double valA = ponderazioni["A"].Curve.ContainsKey(bands[i]) ? valoriSingoli[i] + ponderazioni["A"].Curve[bands[i]] : double.NegativeInfinity;
                ret.A += new[] { Math.Pow(10.0, valA / 10.0) }.Sum();

                double valC = ponderazioni["C"].Curve.ContainsKey(bands[i]) ? valoriSingoli[i] + ponderazioni["C"].Curve[bands[i]] : double.NegativeInfinity;
                ret.C += new[] { Math.Pow(10.0, valC / 10.0) }.Sum();

                double valZ = valoriSingoli[i];
                ret.Z += new[] { Math.Pow(10.0, valZ / 10.0) }.Sum();

                // The user value covers only band indices from frequenzeUser[0] to
                // frequenzeUser[1] inclusive, and only when exactly two entries are non-negative;
                // otherwise User stays 0. The bounds are positions in bands, not frequencies.
                if (frequenzeUser.Where(fu => fu >= 0).Count() == 2 && frequenzeUser[0] <= i && i <= frequenzeUser[1])
                {
                    double valUser = pondUser == "Z" ? valoriSingoli[i] : ponderazioni[pondUser].Curve.ContainsKey(bands[i]) ? valoriSingoli[i] + ponderazioni[pondUser].Curve[bands[i]] : double.NegativeInfinity;
                    ret.User += new[] { Math.Pow(10.0, valUser / 10.0) }.Sum();
                }
            }

            // A zero sum, which happens only when no band was added, is left at 0 rather than
            // becoming negative infinity.
            if (ret.A > 0.0)
                ret.A = 10.0 * Math.Log10(ret.A);

            if (ret.C > 0.0)
                ret.C = 10.0 * Math.Log10(ret.C);

            if (ret.Z > 0.0)
                ret.Z = 10.0 * Math.Log10(ret.Z);

            if (ret.User > 0.0)
                ret.User = 10.0 * Math.Log10(ret.User);
            return ret;
        }


        /// <summary>
        /// Linear summation: each value is multiplied by its CurvePa factor and added as it is, and
        /// a band absent from a curve adds nothing. The sums stay linear unless sg is ScalaLineare.
        /// </summary>
        private static GlobaliPonderati CalcolaGlobaliPa(List<double> valoriSingoli, List<double> bands, Dictionary<string, Ponderazione> ponderazioni, List<int> frequenzeUser, string pondUser, GlobaliPonderati ret, ScalaGrafica sg)
        {
            for (int i = 0; i < bands.Count; i++)
            {

                var valA = ponderazioni["A"].CurvePa.ContainsKey(bands[i]) ? valoriSingoli[i] * ponderazioni["A"].CurvePa[bands[i]] : 0.0;
                ret.A += valA;

                var valC = ponderazioni["C"].CurvePa.ContainsKey(bands[i]) ? valoriSingoli[i] * ponderazioni["C"].CurvePa[bands[i]] : 0.0;
                ret.C += valC;

                var valZ = valoriSingoli[i];
                ret.Z += valZ;

                if (frequenzeUser.Where(x => x >= 0).Count() == 2 && (frequenzeUser[0] <= i && i <= frequenzeUser[1]))
                {
                    var valUser = pondUser == "Z" ? valoriSingoli[i] : ponderazioni[pondUser].CurvePa.ContainsKey(bands[i]) ? valoriSingoli[i] * ponderazioni[pondUser].CurvePa[bands[i]] : 0.0;
                    ret.User += valUser;
                }
            }

            // All four sums are replaced by their log10; a zero sum gives negative infinity and a
            // negative one NaN. Example: 0.2 + 0.3 gives log10(0.5) ≈ −0.301.
            if (sg == ScalaGrafica.Lin)
            {
                ret.A = Math.Log10(ret.A);
                ret.C = Math.Log10(ret.C);
                ret.Z = Math.Log10(ret.Z);
                ret.User = Math.Log10(ret.User);
            }
            return ret;
        }

        #endregion
    }
}

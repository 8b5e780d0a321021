using MiriLia.NsModules.Db;
using MiriLia.NsModules.Model;
using MiriLia.NsUtility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MiriLia.NsModules
{
    public class NsAnalysisBase : BaseLogged
    {
        #region PROPRIETÀ PUBBLICHE
        #endregion PROPRIETÀ PUBBLICHE

        #region FUNZIONI PUBBLICHE

        static object _lockGetTimeHistory = new object();
        public static TimeHistory GetTimeHistory(string id, string name, MeasureDoc md, UnitàDiMisura um, int octave = -1)
        {
            log.Debug("Begin");
            TimeHistory interaMisura = new TimeHistory();
            try
            {
                // Reads are serialised; each call can load a whole series into memory, and
                // GC.Collect runs right after to release it.
                lock (_lockGetTimeHistory)
                {
                    bool isOctave = false;
                    bool isFft = false;
                    if (md is OctaveMeasureDoc dd)
                    {
                        isOctave = true;
                        // An FFT spectrum is read through its own query; the other octave types go
                        // through the generic reader with the octave flag set.
                        isFft = dd.spectreType == MiriLia.NsUtility.SpectreType.FFT.ToString();
                    }
                    Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] valori;
                    if (!isFft)
                    {
                        valori = TimeSerie.GetAllByDocId5(id, name, null, null, "", -1, null, isOctave);
                    }
                    else { valori = TimeSerie.GetFFTByDocId(id, name); }
                    GC.Collect();
                    if (valori != null && valori.Length > 0)
                    {
                        interaMisura.Timestamps = new DateTime[valori.Length];
                        interaMisura.Values = new double[valori.Length][];
                        for (int i = 0; i < valori.Length; i++)
                        {
                            interaMisura.Timestamps[i] = valori[i].Timestamp;
                            interaMisura.Values[i] = valori[i].Values;
                        }
                    }
                }
                // Gap indexes come from the measure document even when no values were read, so an
                // empty history still carries them.
                interaMisura.HolesIndex = md.GapIndex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End - " + interaMisura.ToString());
            return interaMisura;
        }

        public static TimeHistory CalcolaRunningLeq(TimeHistory parametroBase, List<IntervalloDateTime> maschere, IntervalloDateTime intervallo = null)
        {
            // Gaps are joined before accumulating, so every index in calendar has a value row.
            TimeHistory interaMisura = parametroBase.TimeHistoryConnected(false);
            TimeHistory leqMis = new TimeHistory()
            {
                Period = parametroBase.Period
            };
            DateTime[] calendar = interaMisura.Timestamps;
            int i = 0;
            int t = calendar.Length;
            leqMis.Timestamps = new DateTime[t];
            leqMis.Values = new double[t][];
            int contaFittizi = 0; // gli elementi fittizi non considerati per l'accumulo interno
            int numeroValoriMancanti = 0; // elementi mancanti, valorizzati come "-1" per errore e "null" per campionamento sbagliato
            int currentFittiziCorrect = 0; // numero di elementi fittizi registrati prima di un elemento reale
            bool firstFittizio = true;
            for (int j = 0; j < t; j++)
            {
                DateTime timestamp = calendar[j];
                // Points before the interval only advance i, so index j - i counts from zero at
                // the first point inside the interval.
                if (intervallo != null && calendar[j] < intervallo.Start)
                {
                    // Vado a prendere solo i valori compresi nellìintervallo di indagine
                    i++;
                    continue;
                }
                else if (intervallo != null && calendar[j] > intervallo.End)
                {
                    // Esco dal ciclo
                    t = j;
                    break;
                }

                if (j == i)
                {
                    // Primo dato
                    leqMis.Values[0] = interaMisura.Values[j];
                    leqMis.Timestamps[0] = timestamp;
                }
                else
                {
                    int index = j - i;
                    // Starting value is the last real accumulated level, skipping the masked
                    // entries written since it, so a masked point carries that level forward
                    // unchanged.
                    double valAcc = leqMis.Values[index - 1 - currentFittiziCorrect][0]; //valore di partenza;
                    if (IntervalloDateTime.PointIn(maschere, calendar[j]))
                    {
                        if (firstFittizio)
                        {
                            contaFittizi += currentFittiziCorrect;
                            currentFittiziCorrect = 0;
                            valAcc = leqMis.Values[index - 1][0];
                            firstFittizio = false;
                        }
                        currentFittiziCorrect++;
                    }
                    else
                    {
                        // A value of -1 marks a missing sample; it is skipped and valAcc keeps the
                        // previous real level, so the curve stays flat across the gap.
                        if (interaMisura.Values[j][0] != -1) // Valore mancante
                        {
                            firstFittizio = true;
                            int intValAcc = index - contaFittizi - currentFittiziCorrect - numeroValoriMancanti;
                            // Energy average of the running level and the new sample, weighted by
                            // the count of real points. Example: running 60 dB over 1 point plus a
                            // new 70 dB gives (10^6·1 + 10^7)/2 = 5.5·10^6, which is about 67.4
                            // dB.
                            valAcc = ((FunzioniMatematiche.InverseLog10(leqMis.Values[index - 1][0] / 10.0) * intValAcc) + FunzioniMatematiche.InverseLog10(interaMisura.Values[j][0] / 10.0)) / (intValAcc + 1);
                            valAcc = 10.0 * Math.Log10(valAcc);
                        }
                        else
                        {
                            numeroValoriMancanti++;
                        }
                    }

                    leqMis.Timestamps[index] = timestamp;
                    leqMis.Values[index] = new double[] { valAcc };
                }
            }
            Array.Resize(ref leqMis.Timestamps, t - i);
            Array.Resize(ref leqMis.Values, t - i);
            return leqMis;
        }
        /// <summary>
        /// Calcola il Leq per ogni fascia oraria e giorno compresi nell'intervallo indicato
        /// </summary>
        public static List<TimeHistoryPerFasciaEGiorno> GetLeqPerPeriodo(TimeHistory interaMisura, int durataSec, int passoMs, IntervalloDateTime intervallo, FasciaOraria fo, List<IntervalloDateTime> maschere)
        {
            List<TimeHistoryPerFasciaEGiorno> intervalli = new List<TimeHistoryPerFasciaEGiorno>();
            log.Debug("Begin");
            try
            {
                List<IntervalliPerFasciaEGiorno> intervals;
                if (fo != null)
                {
                    intervals = fo.Maschera(intervallo, true);
                }
                else
                {
                    intervals = new List<IntervalliPerFasciaEGiorno>();
                    intervals.Add(new IntervalliPerFasciaEGiorno()
                    {
                        Intervallo = intervallo,
                        FasciaOrariaName = "",
                        Date = intervallo.Start.Date
                    });
                }

                // Parallel.ForEach non è ordinato!!!
                foreach (var ifg in intervals)
                {
                    var iPfg = GetLeqPerPeriodo(interaMisura, durataSec, passoMs, ifg, maschere);
                    intervalli.Add(iPfg);

                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return intervalli;
        }
        public static TimeHistoryPerFasciaEGiorno GetLeqPerPeriodo(TimeHistory interaMisura, int durataSec, int passoMs, IntervalliPerFasciaEGiorno ifg, List<IntervalloDateTime> maschere)
        {
            log.Debug("Begin");
            TimeHistoryPerFasciaEGiorno rumore = null;
            // max starts at 0 and min at MaxValue; with no window above 0 dB, min stays MaxValue
            // and its interval stays null.
            double max = 0;
            double min = Double.MaxValue;
            IntervalloDateTime intervalloMaxRumore = null;
            IntervalloDateTime intervalloMinRumore = null;
            //1) Creo il timeHistory del periodo
            TimeHistory misuraFiltrata = interaMisura.Filtra(ifg.Intervallo, false);
            try
            {
                TimeSpan passo = TimeSpan.FromMilliseconds(passoMs);
                TimeSpan durata = TimeSpan.FromSeconds(durataSec);
                IntervalloDateTime tempIntervallo = new IntervalloDateTime() { Start = ifg.Intervallo.Start };
                double lastSommatoria = 0;
                int lastNumPoints = 0;

                // Window and step are converted from time to point counts through the sampling
                // period in ms. Example: period 100 ms, passo 1000 ms, durata 60 s gives pointStep
                // 10 and pointDurata 600.
                var pointStep = Convert.ToInt32(passoMs / interaMisura.Period);
                var pointDurata = Convert.ToInt32(durataSec * 1000 / interaMisura.Period);

                var numStep = CalculateNumStep(misuraFiltrata.Count, pointDurata, pointStep);

                // Crea il vettore con l'indicazione del tempo
                DateTime[] times = new DateTime[numStep];
                double[][] values = new double[numStep][];
                DateTime last = misuraFiltrata.LastTimestamp();
                for (int currentPoint = 0; currentPoint < numStep; currentPoint++)
                {
                    // The last window is clipped to the final timestamp, so its stated span can be
                    // shorter than durata.
                    tempIntervallo.End = tempIntervallo.Start + durata < last ? (tempIntervallo.Start + durata) : last;
                    var (energiaMedia, numPoints) = CalculateSommatoria(misuraFiltrata, maschere, currentPoint, pointStep, pointDurata, ref lastSommatoria, ref lastNumPoints);

                    // The value is the window's mean energy, so 10·log10 turns it into Leq; an
                    // empty or fully masked window gives 0.
                    var media = energiaMedia > 0 ? 10.0 * Math.Log10(energiaMedia) : 0;

                    // Each value is stamped with its window end, not its start.
                    times[currentPoint] = tempIntervallo.End;
                    values[currentPoint] = new double[] { media };

                    UpdateMinMaxValues(media, ref max, ref min, ref intervalloMaxRumore, ref intervalloMinRumore, tempIntervallo);

                    tempIntervallo.Start = tempIntervallo.Start + passo;
                }

                if (times.Length > 0)
                {
                    rumore = CreateTimeHistoryPerFasciaEGiorno(times, values, max, min, intervalloMaxRumore, intervalloMinRumore, ifg);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return rumore;
        }


        public static List<double> SommaLogaritmica(TimeHistory valori, List<double> sommatoria, List<double> bands = null, List<IntervalloDateTime> maschere = null)
        {
            // Mask count 0 (or null list) skips the point test altogether.
            int timestampEsclusi = maschere?.Count ?? 0;
            int timestampAccettati = 0;
            for (int i = 0; i < valori.Count; i++)
            {
                // è un timestamp che devo prendere in considerazione?
                var valore = valori.Values[i];
                // The caller's list is changed in place and also returned, so sums can build up
                // across calls.
                if (timestampEsclusi <= 0 || !IntervalloDateTime.PointIn(maschere, valori.Timestamps[i], true))
                {
                    if (bands == null)
                    {
                        // Single-band energies are summed, not averaged; timestampAccettati is
                        // counted but not returned.
                        sommatoria[0] += FunzioniMatematiche.InverseLog10(valore[0] / 10, -1);
                        timestampAccettati++;
                    }
                    else
                    {
                        for (int j = 0; j < bands.Count; j++)
                        {
                            var s = FunzioniMatematiche.InverseLog10(valore[j] / 10, -1);
                            // The list grows on the first accepted row when it has fewer bands, so
                            // an empty list can be passed in.
                            if (sommatoria.Count <= j)
                            {
                                sommatoria.Add(s);
                            }
                            else
                            {
                                sommatoria[j] += s;
                            }
                        }
                    }
                }
            }

            return sommatoria;
        }

        /// <summary>
        /// Calculates the number of steps based on the total count of items, the number of points for each duration, and the step size.
        /// </summary>
        /// <param name="count">The total count of items.</param>
        /// <param name="pointDurata">The number of points for each duration.</param>
        /// <param name="pointStep">The step size.</param>
        /// <returns>The calculated number of steps.</returns>
        private static int CalculateNumStep(int count, int pointDurata, int pointStep)
        {
            // With count 650, pointDurata 600 and pointStep 10 this gives (650-600)/10 + 1 = 6 full
            // windows; when count is an exact multiple of pointDurata the formula becomes count /
            // pointStep instead.
            return (count % pointDurata != 0) ? (((count - pointDurata) / pointStep) + 1) : (count / pointStep);
        }

        /// <summary>
        /// Calculates the sommatoria value based on the given parameters.
        /// </summary>
        /// <param name="interaMisura">The TimeHistory object representing the measurement data.</param>
        /// <param name="maschere">The list of date and time ranges to exclude from the calculation.</param>
        /// <param name="currentPoint">The current point in the calculation.</param>
        /// <param name="pointStep">The step size between points.</param>
        /// <param name="pointDurata">The duration of each point.</param>
        /// <param name="lastSommatoria">The last calculated sommatoria value.</param>
        /// <param name="lastNumPoints">The number of points in the last calculation.</param>
        /// <returns>The mean energy of the window and its number of points.</returns>
        private static (double media, int numPoints) CalculateSommatoria(TimeHistory interaMisura, List<IntervalloDateTime> maschere, int currentPoint, int pointStep, int pointDurata, ref double lastSommatoria, ref int lastNumPoints)
        {
            double media = 0;
            int numPoints = 0;
            double sommatoria = 0;

            // The first window is summed whole; every later one slides from it.
            if (currentPoint == 0)
            {
                (media, sommatoria, numPoints) = CalculateInitialSommatoria(interaMisura, maschere, pointDurata);
                // The raw energy sum, not the mean, is carried in lastSommatoria; the mean is
                // returned.
                lastSommatoria = sommatoria;
                lastNumPoints = numPoints;
            }
            else
            {
                (media, numPoints) = CalculateSubsequentSommatoria(interaMisura, maschere, currentPoint, pointStep, pointDurata, ref lastSommatoria, lastNumPoints);
                lastNumPoints = numPoints;
            }

            return (media, numPoints);
        }

        /// <summary>
        /// Calculates the initial sommatoria based on the given time history, masks, and the number of points.
        /// </summary>
        /// <param name="interaMisura">The time history.</param>
        /// <param name="maschere">The list of interval masks.</param>
        /// <param name="pointDurata">The number of points.</param>
        /// <returns>A tuple containing the media, the initial sommatoria and the number of points.</returns>
        private static (double media, double sommatoria, int numPoints) CalculateInitialSommatoria(TimeHistory interaMisura, List<IntervalloDateTime> maschere, int pointDurata)
        {
            double sommatoria = 0;
            int numPoints = 0;
            double media = 0;

            for (int i = 0; i < pointDurata; i++)
            {
                if (!IntervalloDateTime.PointIn(maschere, interaMisura.Timestamps[i]))
                {
                    sommatoria += FunzioniMatematiche.InverseLog10(interaMisura.Values[i][0] / 10);
                    numPoints++;
                }
            }

            if (numPoints > 0)
            {
                media = sommatoria / numPoints;
            }

            return (media, sommatoria, numPoints);
        }

        /// <summary>
        /// Calculates the subsequent sommatoria (sum) based on the provided parameters.
        /// </summary>
        /// <param name="interaMisura">The TimeHistory object containing the measurement data.</param>
        /// <param name="maschere">The list of date and time intervals representing the masked areas.</param>
        /// <param name="currentPoint">The current point index.</param>
        /// <param name="pointStep">The number of points to step over.</param>
        /// <param name="pointDurata">The duration of each point.</param>
        /// <param name="lastSommatoria">The last calculated sommatoria value.</param>
        /// <param name="lastNumPoints">The number of points in the last calculation.</param>
        /// <returns>A tuple containing the mean energy of the window and the number of points.</returns>
        private static (double media, int numPoints) CalculateSubsequentSommatoria(TimeHistory interaMisura, List<IntervalloDateTime> maschere, int currentPoint, int pointStep, int pointDurata, ref double lastSommatoria, int lastNumPoints)
        {
            double sommatoriaDiSotto = 0;
            int numPointsDiSotto = 0;

            // Sliding window: points leaving from the start (pointStep of them) are removed and
            // the same number entering past the end are added, instead of summing all pointDurata
            // points again.
            for (int i = (currentPoint - 1) * pointStep; i < currentPoint * pointStep; i++)
            {
                if (!IntervalloDateTime.PointIn(maschere, interaMisura.Timestamps[i]))
                {
                    sommatoriaDiSotto += FunzioniMatematiche.InverseLog10(interaMisura.Values[i][0] / 10);
                    numPointsDiSotto++;
                }
            }

            double sommatoriaDiSopra = 0;
            int numPointsDiSopra = 0;

            // The upper loop stops at Count, so near the end fewer points enter than leave and
            // numPoints shrinks.
            for (int i = ((currentPoint - 1) * pointStep) + pointDurata; i < (currentPoint * pointStep) + pointDurata && i < interaMisura.Count; i++)
            {
                if (!IntervalloDateTime.PointIn(maschere, interaMisura.Timestamps[i]))
                {
                    sommatoriaDiSopra += FunzioniMatematiche.InverseLog10(interaMisura.Values[i][0] / 10);
                    numPointsDiSopra++;
                }
            }

            var numPoints = lastNumPoints - numPointsDiSotto + numPointsDiSopra;
            double media = 0;

            // lastSommatoria follows the window even when it becomes empty; an empty window gives 0.
            lastSommatoria = lastSommatoria + (sommatoriaDiSopra - sommatoriaDiSotto);
            if (numPoints > 0)
            {
                media = lastSommatoria / numPoints;
            }

            return (media, numPoints);
        }

        private static void UpdateMinMaxValues(double media, ref double max, ref double min, ref IntervalloDateTime maxIntervallo, ref IntervalloDateTime minIntervallo, IntervalloDateTime tempIntervallo)
        {
            if (media > max)
            {
                max = media;
                // The interval is copied because tempIntervallo is reused and moved on each step.
                maxIntervallo = new IntervalloDateTime() { Start = tempIntervallo.Start, End = tempIntervallo.End };
            }
            // Zero levels come from empty windows, so they never count as the minimum.
            if (media < min && media > 0)
            {
                min = media;
                minIntervallo = new IntervalloDateTime() { Start = tempIntervallo.Start, End = tempIntervallo.End };
            }
        }

        private static TimeHistoryPerFasciaEGiorno CreateTimeHistoryPerFasciaEGiorno(DateTime[] timestamps, double[][] values, double max, double min, IntervalloDateTime maxIntervallo, IntervalloDateTime minIntervallo, IntervalliPerFasciaEGiorno ifg)
        {
            return new TimeHistoryPerFasciaEGiorno()
            {
                TimeHistory = new TimeHistory()
                {
                    Timestamps = timestamps,
                    Values = values,
                },
                MaxRumore = max,
                IntervalloMaxRumore = maxIntervallo,
                MinRumore = min,
                IntervalloMinRumore = minIntervallo,
                FasciaEGiorno = ifg,
            };
        }
        #endregion FUNZIONI PUBBLICHE

        #region FUNZIONI PRIVATE
        #endregion FUNZIONI PRIVATE

    }
}

using System;
using System.Collections.Generic;
using MiriLia.NsUtility;
using System.Linq;
using System.Collections;
using NodaTime;
using System.Reflection.Metadata;
using MathNet.Numerics.Statistics;
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;

namespace MiriLia.NsUtility
{
    /// <summary>
    /// Classe statica contenente le funzioni di utilità matematiche utilizzate nelle rappresentazioni grafiche dei dati acuistici
    /// </summary>
    public static class FunzioniMatematiche
    {
        /// <summary>
        /// Pressione di riferimento nell'aria
        /// </summary>
        public const double P0 = 0.00002;


        /// <summary>
        /// Calcola il percentile di un pool di dati ordinato
        /// </summary>
        /// <param name="sequence"></param>
        /// <param name="lp"></param>
        /// <returns></returns>
        public static double Percentile(double[] sequence, double lp)
        {
            // Sorts the caller's array in place, so the caller sees it reordered afterwards. lp is
            // a fraction from 0 to 1, not a percent.
            Array.Sort(sequence);
            double result = 0;
            double n = sequence.Length;
            // v is the 1-based rank being interpolated. With n = 5 and lp = 0.9, v = 4.6, giving
            // sequence[3] + 0.6 * (sequence[4] - sequence[3]).
            double v = (n - 1) * lp + 1;
            // The end ranks are read directly, because interpolating at v == n would read one past
            // the last element. An empty array fails on the index.
            if (v == 1)
                result = sequence[0];
            else if (v == n)
                result = sequence[Convert.ToInt32(n) - 1];
            else
            {
                // Truncation gives the lower rank k. The fraction d weights the step toward the
                // next element.
                Int32 k = (Int32)v;
                double d = v - k;
                result = sequence[k - 1] + d * (sequence[k] - sequence[k - 1]);
            }
            return result;
        }
        /// <summary>
        /// Converte una lista di valori espressi in pascal in valori espressi in Db
        /// </summary>
        /// <param name="array">valore espresso in pascal</param>
        /// <param name="decimalPlace">numero di decimali restituito nel valore in Db</param>
        /// <returns>valore convertito in dB</returns>
        public static List<double> PascalToDB(List<double> array, int decimalPlace = 1)
        {
            List<double> ret = new List<double>();

            foreach (double d in array)
            {
                ret.Add(PascalToDb(d, decimalPlace));
            }

            return ret;

        }
        /// <summary>
        /// Converte una lista di valori espressi in pascal  in valori espressi in Db, ammettendo anche valori null
        /// </summary>
        /// <param name="array">valore espresso in pascal</param>
        /// <param name="decimalPlace">numero di decimali restituito nel valore in Db</param>
        /// <returns>valore convertito in dB</returns>
        public static List<double?> PascalToDB2(List<double?> array, int decimalPlace = 1)
        {
            List<double?> ret = new List<double?>();

            foreach (double? d in array)
            {
                // A null entry is treated as 0 Pa, which PascalToDb maps to 0 dB, so the output
                // list never holds null.
                ret.Add(PascalToDb(d ?? 0, decimalPlace));
            }

            return ret;

        }

        /// <summary>
        /// Converte una valore espresso in pascal in un valore espresso in Db: Lp=20 log(P/P0)
        /// </summary>
        /// <param name="val">valore espresso in pascal</param>
        /// <param name="decimalPlace">numero di decimali restituito nel valore in Db</param>
        /// <returns>valore convertito in dB</returns>
        public static double PascalToDb(double val, int decimalPlace = 1)
        {
            double actResult = 0;
            // Zero would give log10(0) = -infinity, so it is reported as 0 dB. Negative input
            // still yields NaN.
            if (val != 0)
                actResult = Math.Round(20 * Math.Log10(val / P0), decimalPlace);
            return actResult;
        }

        /// <summary>
        /// Converte un valore espresso in dB espressi in valori in pascal
        /// </summary>
        /// <param name="val">valore espresso in dB</param>
        /// <returns>valore convertito in valore in pascal</returns>
        public static double dBToPascal(double val, int decimalPlace = 4)
        {
            // exp(L * ln10 / 20) equals 10^(L/20). For example, 94 dB gives about 1.0024 Pa.
            double coeff = Math.Log(10) / 20;
            return Math.Round(P0 * Math.Exp(val * coeff), decimalPlace);
        }

        /// <summary>
        /// Converte una serie di valori espressi in dB espressi in valori in pascal, mantenendo inalterate le timeinfo
        /// </summary>
        /// <param name="serie">serie da trasformare</param>
        /// <param name="decimalPlace">numero decimali</param>
        /// <returns>serie con valori convertiti in pascal</returns>
        public static TimeHistory dBToPascal(TimeHistory serie, int decimalPlace = 4)
        {
            TimeHistory ret = new TimeHistory();

            // A null series or null timestamps returns an empty TimeHistory rather than throwing.
            if (serie?.Timestamps != null)
            {
                int tsCount = serie.Timestamps.Length;
                // The timestamps array is shared with the source, not copied.
                ret = new TimeHistory() { Period = serie.Period, Name = serie.Name, Timestamps = serie.Timestamps, Values = new double[tsCount][] };
                // The band count is taken from the first row, so every row must have at least that
                // many bands.
                int bandCount = serie.Values[0].Length;

                for (int time = 0; time < tsCount; time++)
                {
                    ret.Values[time] = new double[bandCount];
                    for (int bands = 0; bands < bandCount; bands++)
                    {
                        ret.Values[time][bands] = dBToPascal(serie.Values[time][bands], decimalPlace);
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Unlike the dB-to-pascal overload, there is no null check here, and each row keeps its
        /// own length.
        /// </summary>
        public static TimeHistory PascalToDb(TimeHistory serie, int decimalPlace = 1)
        {
            TimeHistory ret = new TimeHistory() { Period = serie.Period, Name = serie.Name, Timestamps = serie.Timestamps, Values = new double[serie.Timestamps.Length][] };

            for (int i = 0; i < serie.Timestamps.Length; i++)
            {
                ret.Values[i] = new double[serie.Values[i].Length];
                for (int j = 0; j < serie.Values[i].Length; j++)
                {
                    ret.Values[i][j] = PascalToDb(serie.Values[i][j], decimalPlace);
                }
            }
            return ret;
        }

        /// <summary>
        /// Fa il contrario di Math.Log10
        /// </summary>
        /// <param name="val"></param>
        /// <param name="decimalPlace">Se è -1 non viene effettuato il round</param>
        /// <returns></returns>
        public static double InverseLog10(double val, int decimalPlace = 1)
        {
            // -1 is mapped to 15 decimals, the most that Math.Round accepts, which in effect means
            // no rounding.
            if (decimalPlace == -1)
                decimalPlace = 15;
            return Math.Round(Math.Pow(10.0, val), decimalPlace);
        }
        /// <summary>
        /// Esegue la somma logaritmica fra due valori espressi in dB
        /// </summary>
        /// <param name="log1">valore espresso in dB</param>
        /// <param name="log2">valore espresso in dB</param>
        /// <returns>valore calcolato nella somma logaritmica</returns>
        public static double SommaLogaritmica(double log1, double log2)
        {
            //ret=10*Math.LOG10(10^(XX/10) + 10^(YY/10))

            // The linear values are not rounded, so low and negative levels keep their energy.
            double val1 = InverseLog10(log1 / 10, -1);

            double val2 = InverseLog10(log2 / 10, -1);

            return 10 * Math.Log10(val1 + val2);

        }

        /// <summary>
        /// Calcola la media logaritmica di un set di valori
        /// </summary>
        /// <param name="values">valori di cui calcolare la media in scala logaritmica, espressi in dB</param>
        /// <returns>valore calcolato nella media logaritmica in dB</returns>
        public static double MediadB(this double[] values)
        {
            int imax = values.Length;
            double result = 0;

            if (imax > 0)
            {
                double somma = 0;
                for (int i = 0; i < imax; i++)
                {
                    // Full precision is kept here, because rounding to 1 decimal would distort
                    // levels below about 10 dB.
                    somma = somma + InverseLog10(values[i] / 10, -1);
                }

                double media = somma / imax;
                // Energy average: 90 and 100 dB give 10 * log10((1e9 + 1e10) / 2) ≈ 97.4 dB, not
                // 95. An empty array returns 0.
                result = 10 * Math.Log10(media);
            }
            return result;
        }

        public static double[] MediadB(double[][] values)
        {
            double[] arrayMediadB = new double[0];
            // Empty rows are dropped. The column count comes from the first remaining row, so
            // shorter rows would overflow the index.
            double[][] valArray = values.Where(v => v.Length != 0).ToArray();
            if (valArray != null && valArray.Length != 0 && valArray[0].Length != 0)
            {
                arrayMediadB = new double[valArray[0].Length];
                for (int i = 0; i < valArray[0].Length; i++)
                {
                    double[] filteredValues = new double[valArray.Length];
                    for (int j = 0; j < valArray.Length; j++)
                        filteredValues[j] = valArray[j][i];
                    arrayMediadB[i] = MediadB(filteredValues);
                }
            }
            return arrayMediadB;
        }
        public static double[][] MediadB(IEnumerable<double[][]> values)
        {
            double[][] meansOfDb = new double[0][];
            if (values.Count() > 0 && values.First().Length != 0 && values.First()[0].Length != 0)
            {
                // The output takes the longest series' length, but every series is indexed up to
                // that length, so they must all be equally long.
                int maxCount = values.Max(array => array.Length);
                int bands = values.First()[0].Length;

                meansOfDb = new double[maxCount][];
                for (int ts = 0; ts < maxCount; ts++)
                {
                    meansOfDb[ts] = new double[bands];
                    for (int banda = 0; banda < bands; banda++)
                    {
                        // The mean is taken across series, for each timestamp and band.
                        double[] filteredValues = values.Select(v => v[ts][banda]).ToArray();
                        meansOfDb[ts][banda] = MediadB(filteredValues);
                    }
                }
            }
            return meansOfDb;
        }

        public static double[] MediaAritmetica(double[][] values)
        {
            double[] arrayMediadB = new double[0];
            double[][] valArray = values.Where(v => v.Length != 0).ToArray();
            if (valArray != null && valArray.Length != 0 && valArray[0].Length != 0)
            {
                arrayMediadB = new double[valArray[0].Length];
                for (int i = 0; i < valArray[0].Length; i++)
                {
                    double[] filteredValues = new double[valArray.Length];
                    for (int j = 0; j < valArray.Length; j++)
                        filteredValues[j] = valArray[j][i];
                    arrayMediadB[i] = MediaAritmetica(filteredValues.ToList());
                }
            }
            return arrayMediadB;
        }

        public static double MediaAritmetica(List<double> values)
        {
            double result = 0;
            if (values?.Count > 0)
            {
                result = values.Average();
            }
            return result;
        }

        /// <summary>
        /// Calcolo della correlazione tra due serie temporali
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static double Correlation(double[] s1, double[] s2)
        {
            // The absolute value discards the sign, so anti-correlated series score as high as
            // correlated ones. The result is rounded to 5 decimals.
            return Precision.Round(Math.Abs(MathNet.Numerics.Statistics.Correlation.Pearson((IEnumerable<double>)s1, (IEnumerable<double>)s2)), 5);
        }
        /// <summary>
        /// Effettua l`integrazione Schroeder di un serie. 
        /// <remarks>metodo schroeder è solo al pressione</remarks>
        /// </summary>
        /// <param name="s">serie del fonometro</param>
        /// <param name="dt">tempo di integrazione del fonometro</param>
        /// <returns></returns>
        public static double[] Schroeder(double[] s, double dt)
        {
            if (s == null || s.Length == 0)
                return new double[] { };

            // This allocation is overwritten just below.
            var ret = new double[s.Length];

            ret = new double[s.Length];
            // Each point integrates the squared signal from t to the end, making the total
            // quadratic in the length.
            for (int t = 0; t < s.Length; t++)
            {
                // Zero samples give 0 instead of the remaining tail integral.
                if (s[t] == 0)
                {
                    ret[t] = 0;
                }
                else
                {
                    // The square root brings the integrated energy back to a pressure scale.
                    ret[t] = Math.Sqrt(Schroeder(s, t, dt));
                }
            }
            return ret;
        }


        private static double Schroeder(double[] s, int t, double dt)
        {
            return CavalieriSimpsonIntegral(s, t, dt);
        }

        private static double SchroederRect(double[] s, int t, double dt)
        {
            double ret = 0;
            if (s != null && s.Length != 0)
            {

                for (int i = t; i < s.Length; i++)
                {
                    ret += Math.Pow(s[i], 2) * dt;
                }
            }
            return ret;
        }




        public static double[] Schroeder2(double[] s, double dt)
        {
            var ret = new double[s.Length];


            // A backward running sum of squares with no dt scaling and no square root, so the
            // results are not in the same units as Schroeder.
            double acc = 0;
            for (int t = s.Length - 1; t >= 0; t--)
            {
                if (s[t] == 0)
                {
                    ret[t] = 0;
                }
                else
                {
                    // The accumulator skips zero samples but keeps its value, so later (earlier in
                    // time) points still include the whole tail.
                    acc = acc + Math.Pow(s[t], 2);
                    ret[t] = acc;
                }
            }
            return ret;
        }


        public static double Covarianza(double[] x, double[] y)
        {
            return Statistics.Covariance((IEnumerable<double>)x, (IEnumerable<double>)y);
        }
        public static double ScartoQuadraticoMedio(double[] x)
        {
            // Item2 of MeanStandardDeviation is the standard deviation.
            return Statistics.MeanStandardDeviation((IEnumerable<double>)x).Item2;
        }

        public static (double, double) Regression(double[] x, double[] y)
        {
            // Fit.Line returns the pair (intercept, slope).
            return Fit.Line(x, y);
        }

        public static TimeHistory AvgSquared(TimeHistory thSource, double msInterval = -1, int numCampionamento = 3)
        {
            BaseLogged bl = new BaseLogged();
            TimeHistory ret = null;

            bl.Log.Debug("Begin");
            try
            {
                // -1 means the window defaults to numCampionamento periods, so with Period 100 and
                // the default of 3 it is 300 ms.
                if (msInterval == -1)
                {
                    msInterval = thSource.Period * numCampionamento;
                }

                // For example, 10 s at 300 ms gives 34 windows. chunksize is the number of whole
                // samples in one window, 3 for 300 ms at 100 ms, so no window starts past the data.
                int newCount = (int)Math.Ceiling(thSource.InteroIntervallo.Durata.TotalMilliseconds / msInterval);
                int chunksize = (int)Math.Floor(msInterval / thSource.Period);

                ret = new TimeHistory(newCount) { Period = msInterval, Name = thSource.Name };
                for (int i = 0; i < newCount; i++)
                {
                    int start = i * chunksize;
                    int finish = (i + 1) * chunksize;
                    // The last window is clamped to Count - 1, so the final sample never enters
                    // the sum.
                    finish = finish < thSource.Count ? finish : thSource.Count - 1;
                    // Each output point is stamped with the end of its window.
                    ret.Timestamps[i] = thSource.Timestamps[finish];
                    ret.Values[i] = new double[1];
                    for (int j = start; j < finish; j++)
                    {
                        // Only band 0 is used, so the result is a single-band RMS series.
                        ret.Values[i][0] += Math.Pow(thSource.Values[j][0], 2);
                    }
                    // RMS over the window. An empty window gives 0/0 = NaN.
                    ret.Values[i][0] = Math.Sqrt(ret.Values[i][0] / (finish - start));

                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, returning null or a partly filled series.
                bl.Log.Error(ex);
            }
            bl.Log.Debug("End");
            return ret;
        }

        /// <summary>
        /// pond selects the curve: 'A', 'B', 'C' or 'D'. Any other character returns f itself. With
        /// pascal true, the dB weighting is given as its linear pressure factor, 10^(dB/20).
        /// </summary>
        public static double Pond(double f, char pond, bool pascal)
        {

            double retProvv = f;

            #region Filtro A
            //A( f ) = 3.5041384 × 10 16 × f 8 / {( f ^ 2 + 20.6 ^ 2) 2 × ( f ^ 2 + 107.7 ^ 2) × ( f ^ 2 + 737.9 ^ 2) × ( f ^ 2 + 12194 ^ 2) 2 }
            // Formula italiana
            // L A ( f ) = 10 × LOG 10(3.5041384 ∙10 16 × f 8 / (( f 2 +20.6 2 ) 2 ×( f 2 +107.7 2 )×( f 2 +737.9 2 )×( f 2 +12194 2 ) 2 )) 

            double a = 20.6;
            double aq = Math.Pow(a,2);
            double az = 107.7;
            double b = 737.9;
            double c = 12194;
            double cq = Math.Pow(c, 2);

            if (pond == 'A')
            {
                // The 3.5041384e16 factor is part of the formula given above. At 1 kHz this gives
                // close to 0 dB.
                retProvv = 10 * Math.Log10(3.5041384 * Math.Pow(10, 16) * Math.Pow(f, 8) / (Math.Pow(Math.Pow(a, 2) + Math.Pow(f, 2), 2) * (Math.Pow(az, 2) + Math.Pow(f, 2)) * (Math.Pow(b, 2) + Math.Pow(f, 2)) * Math.Pow(Math.Pow(c, 2) + Math.Pow(f, 2), 2)));
            }
            #endregion

            #region Filtro C
            //C( f ) = 12194 2 × f 2 /{( f 2 +20.6 2 )×( f 2 +12194 2 )} 
            //se in decibel +0.062 dB
            //L C ( f ) = 20 × LOG10( ( 12194 ^ 2 × f ^ 2 ) / ( ( ( f ^ 2 ) + ( 20.6 ^ 2 ) ) × ( ( f ^ 2 ) + ( 12194 ^ 2 ) ) ) ) + 0.062
            if (pond == 'C')
            {
                // The +0.062 dB offset is the one stated in the comment above.
                retProvv = 20 * Math.Log10((Math.Pow(c, 2) * Math.Pow(f, 2)) / ((Math.Pow(f, 2) + Math.Pow(a, 2)) * (Math.Pow(f, 2) + Math.Pow(c, 2)))) + 0.062;
            }
            #endregion

            #region Filtro B
            //(12194^2x f ^ 3) / ( ( f ^ 2 +20.6 ^ 2 ) x SQR(f ^ 2 +158.5 ^ 2) x ( f ^ 2 +12194 ^ 2 ) )
            if (pond == 'B')
            {
                retProvv = 20 * Math.Log10(( Math.Pow( c , 2) * Math.Pow( f , 3)) / ((Math.Pow( f , 2) + aq) * (Math.Sqrt(Math.Pow( f , 2) + Math.Pow(158.5, 2) )) * (Math.Pow( f , 2) + cq))) + 0.17;
            }
            #endregion

            #region Filtro D
            //L D = 20 × LOG 10 ( f / 6 . 8966888 × 10 − 5 × H ( f )) ,  dove  

            //H ( f ) = [(1037918 − f 2 ) 2 +1080768.16 × f 2 ) / ( ( 9837328 − f 2 ) 2 +11723776 × f 2 )] 1 / 2 ×[( f 2 + 79919.29 ) ( f 2 +1345600 )] − 1 / 2 , dove f e' la frequenza espressa in Hz.

            if (pond == 'D')
            {

                double h1 = Math.Pow(1037918 - Math.Pow(f, 2), 2) + 1080768.16 * Math.Pow(f, 2);
                double h2 = Math.Pow(9837328 - Math.Pow(f, 2), 2) + 11723776 * Math.Pow(f, 2);
                double h3 = Math.Pow(Math.Pow(f, 2) + 79919.29, 0.5) * Math.Pow(Math.Pow(f, 2) + 1345600, 0.5);
                // This is H(f) from the comment above: the square root of h1/h2, divided by the
                // square root of the product of the two terms.
                double hf = Math.Pow(h1 / h2, 0.5) * (1 / h3);

                // The constant scales f * H(f) into the level formula given above.
                double lDiretta = f / (6.8966888496476 * Math.Pow(10, -5)) * hf;
                retProvv = 20 * Math.Log10(lDiretta);
            }
            #endregion


            if (pascal)
                return InverseLog10(retProvv / 20, -1);

            return retProvv;
        }
        /// <summary>
        /// Cavalieri-Simpson integral, algoritmo trovato on-line
        /// </summary>
        public static double CavalieriSimpsonIntegral(double[] s, int indexA, double h)
        {
            // The integral runs from indexA to the end. The end points have weight 1, and the
            // inner points alternate 4 and 2, starting with 4.
            int totalSize = s.Length - indexA;
            double sum = 0;
            for (int i = 0; i < totalSize; i++)
            {
                int x = indexA + i;
                if (x >= s.Length)
                    break;
                var fx2 = s[x] * s[x];
                // The first term and the last term get weight 1. When only one sample remains, it
                // counts once.
                if (x == indexA || i == totalSize - 1)
                {
                    sum += fx2;
                    continue;
                }
                else if (i % 2 == 0)
                {
                    sum += 2 * fx2;
                    continue;
                }
                else
                {
                    sum += 4 * fx2;
                    continue;
                }
            }
            // h = 1 / frequenza di campionamento del fonometro
            // q = sum * (h/3)
            return sum * (h / 3);
        }

        public static double RoundToNearestDivisor(double value)
        {

            // Values above 10000 also map to 10000. A value equal to a divisor returns it
            // unchanged.
            double[] divisors = { 100, 125, 250, 500, 1000, 1250, 2500, 5000, 10000 };
            foreach (double divisor in divisors)
            {
                if (value <= divisor)
                {
                    return divisor;
                }
            }

            return 10000; //last divisor
        }

    }

}

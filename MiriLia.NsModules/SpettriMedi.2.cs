using MiriLia.NsModules.Db;
using MiriLia.NsUtility;

namespace MiriLia.NsModules;

public class SpettriMedi : BaseLogged
{
    /// <summary>
    /// Metodo che calcola il minimo, il massimo e la media degli spettri presenti in una serie che siano in un
    /// dato intervallo di tempo e su tutti gli intervalli temporali presenti nella serie data
    /// o tutti i dati della serie se la lista degli intervalli è vuota
    /// </summary>
    /// <param name="serie">Serie spettri</param>
    /// <param name="intervalli">Intervalli a cui filtrare la serie</param>
    /// <param name="bands">Bande del periodo</param>
    /// <param name="um">A ridondanza ho dovuto aggiungere l'informazione che ci si trova in un contesto in cui sono mappate le pressioni</param>
    public static Dictionary<SpettriMediEnum, List<(DateTime, double, int)>> GetSpettri(TimeHistory serie, List<IntervalloDateTime> intervalli, List<double> bands, UnitàDiMisura um, List<IntervalloDateTime> maschere, Dictionary<double,double> ponderazione = null)
    {
        log.Debug("Begin");
        
        var retMedi = new Dictionary<SpettriMediEnum, List<(DateTime, double, int)>>();

        try
        {
            TimeHistory serieFiltrata = serie.Filtra(intervalli);
            // Needs at least two spectra here, while the point-count overloads accept one.
            if (serieFiltrata?.Count > 1)
                retMedi = GetSpettri(bands, serieFiltrata.Timestamps, serieFiltrata.Values, um, maschere, ponderazione);
        }
        catch (Exception ex)
        {
            log.Error(ex);
            throw;
        }

        log.Debug("End");

        return retMedi;
    }

    /// <summary>
    /// Metodo che calcola il minimo, il massimo e la media degli spettri presenti in una serie su un dato numero di punti
    /// a partire da un punto dato
    /// </summary>
    /// <param name="serie">Serie spettri</param>
    /// <param name="startPoint">Primo punto</param>
    /// <param name="numPoints">Numero di spettri</param>
    /// <param name="bands">Bande del periodo</param>
    /// <param name="um">A ridondanza ho dovuto aggiungere l'informazione che ci si trova in un contesto in cui sono mappate le pressioni</param>
    /// <param name="avanti">Se il subset dev'essere chiuso all'indietro o in avanti</param>
    public static Dictionary<SpettriMediEnum, List<(DateTime, double, int)>> GetSpettri(TimeHistory serie, int startPoint, int numPoints, List<double> bands, UnitàDiMisura um, bool avanti, List<IntervalloDateTime> maschere, Dictionary<double, double> ponderazione = null)
    {
        log.Debug("Begin");
        
        var retMedi = new Dictionary<SpettriMediEnum, List<(DateTime, double, int)>>();

        try
        {
            TimeHistory serieFiltrata = serie.Filtra(startPoint, numPoints, avanti);
            // A single spectrum is enough here; an empty or null filter result yields an empty
            // dictionary.
            if (serieFiltrata?.Count > 0)
                retMedi = GetSpettri(bands, serieFiltrata.Timestamps, serieFiltrata.Values, um, maschere, ponderazione);
        }
        catch (Exception ex)
        {
            log.Error(ex);
            throw;
        }

        log.Debug("End");

        return retMedi;
    }

    /// <summary>
    /// Metodo che calcola il minimo, il massimo e la media degli spettri presenti in una serie su un dato numero di punti
    /// a partire da un punto dato
    /// </summary>
    /// <param name="serie">Serie spettri</param>
    /// <param name="startPoint">Primo punto</param>
    /// <param name="numPoints">Numero di spettri</param>
    /// <param name="bands">Bande del periodo</param>
    /// <param name="um">A ridondanza ho dovuto aggiungere l'informazione che ci si trova in un contesto in cui sono mappate le pressioni</param>
    /// <param name="avanti">Se il subset dev'essere chiuso all'indietro o in avanti</param>
    public static Dictionary<SpettriMediEnum, List<(DateTime, double, int)>> GetSpettroMinimo(TimeHistory serie, int startPoint, int numPoints, List<double> bands, UnitàDiMisura um, bool avanti, List<IntervalloDateTime> maschere, Dictionary<double, double> ponderazione = null)
    {
        log.Debug("Begin");
        
        var retMedi = new Dictionary<SpettriMediEnum, List<(DateTime, double, int)>>();

        try
        {
            TimeHistory serieFiltrata = serie.Filtra(startPoint, numPoints, avanti);
            // An empty or null filter result yields an empty dictionary, which the sonogram loop
            // treats as the end of the data.
            if (serieFiltrata?.Count > 0)
                retMedi = GetSpettroMinimo(bands, serieFiltrata.Timestamps, serieFiltrata.Values, um, ponderazione);
        }
        catch (Exception ex)
        {
            log.Error(ex);
            throw;
        }

        log.Debug("End");

        return retMedi;
    }

    /// <summary>
    /// Per band, returns min and max with their timestamp and index, the arithmetic mean, and for
    /// Pressione the energy mean, 10·log10(mean of 10^(L/10)). Example: 60 and 70 dB average 65
    /// arithmetically but about 67.4 dB in energy.
    /// </summary>
    public static Dictionary<SpettriMediEnum, List<(DateTime, double, int)>> GetSpettri(List<double> bands, DateTime[] timestamps, double[][] values, UnitàDiMisura unitàDiMisura, List<IntervalloDateTime> maschere, Dictionary<double, double> ponderazione = null)
    {
        log.Debug("Begin");
        
        var retMedi = new Dictionary<SpettriMediEnum, List<(DateTime, double, int)>>();

        try
        {
            var minimo = new List<(DateTime, double, int)>();
            var massimo = new List<(DateTime, double, int)>();
            var media = new List<(DateTime, double, int)>();
            var somma = new List<(DateTime, double, int)>();

            for (int idxBand = 0; idxBand < bands.Count; idxBand++)
            {
                // Start values make the first unmasked sample always become both min and max.
                double minBand = double.MaxValue;
                DateTime tsMinBand = DateTime.MinValue;

                double maxBand = double.MinValue;
                DateTime tsMaxBand = DateTime.MinValue;

                double medBand = 0, sommaBand = 0;
                int indexMinBand = 0, indexMaxBand = 0, numMasked = 0;

                for (int tsIndex = 0; tsIndex < timestamps.Length; tsIndex++)
                {
                    // Masked timestamps are skipped entirely and discounted from the divisor
                    // below.
                    if (IntervalloDateTime.PointIn(maschere, timestamps[tsIndex], false))
                    {
                        numMasked++;
                        continue;
                    }

                    double newvalue = values[tsIndex][idxBand];
                    if (ponderazione != null)
                    {
                        // For Pressione the weighting is a dB offset and is added; otherwise it is
                        // a linear factor and multiplies. The dictionary must hold every band, or
                        // the lookup throws.
                        if (unitàDiMisura == UnitàDiMisura.Pressione)
                            newvalue += ponderazione[bands[idxBand]];
                        else
                            newvalue *= ponderazione[bands[idxBand]];
                    }

                    medBand += newvalue;

                    if (unitàDiMisura == UnitàDiMisura.Pressione)
                        sommaBand += FunzioniMatematiche.InverseLog10(newvalue / 10, 1);

                    if (newvalue < minBand)
                    {
                        minBand = newvalue;
                        tsMinBand = timestamps[tsIndex];
                        indexMinBand = tsIndex;
                    }

                    if (newvalue > maxBand)
                    {
                        maxBand = newvalue;
                        tsMaxBand = timestamps[tsIndex];
                        indexMaxBand = tsIndex;
                    }
                }

                int t = timestamps.Length - numMasked;

                // When every sample is masked the band adds nothing, so lists can be shorter than
                // bands and band positions no longer line up.
                if(t > 0)
                { 
                    minimo.Add((tsMinBand, minBand, indexMinBand));
                    massimo.Add((tsMaxBand, maxBand, indexMaxBand));
                    media.Add((DateTime.MinValue, medBand / t, -1));

                    // MediaSommaSingoli stays empty unless the unit is Pressione.
                    if (unitàDiMisura == UnitàDiMisura.Pressione)
                    {
                        double normalizzato = sommaBand / t;
                        somma.Add((DateTime.MinValue, 10 * Math.Log10(normalizzato), -1));
                    }
                }
            }

            retMedi.Add(SpettriMediEnum.Minimo, minimo);
            retMedi.Add(SpettriMediEnum.Massimo, massimo);
            retMedi.Add(SpettriMediEnum.SommaMediaSingoli, media);
            retMedi.Add(SpettriMediEnum.MediaSommaSingoli, somma);
        }
        catch (Exception ex)
        {
            log.Error(ex);
            throw;
        }

        return retMedi;
    }

    /// <summary>
    /// Unlike GetSpettri, this ignores masks; the returned index is relative to the subset passed
    /// in.
    /// </summary>
    public static Dictionary<SpettriMediEnum, List<(DateTime, double, int)>> GetSpettroMinimo(List<double> bands, DateTime[] timestamps, double[][] values, UnitàDiMisura unitàDiMisura, Dictionary<double, double> ponderazione = null)
    {
        log.Debug("Begin");
        
        var retMedi = new Dictionary<SpettriMediEnum, List<(DateTime, double, int)>>();

        try
        {
            var minimo = new List<(DateTime, double, int)>();

            for (int idxBand = 0; idxBand < bands.Count; idxBand++)
            {
                double minBand = double.MaxValue;
                DateTime tsMinBand = DateTime.MinValue;

                int indexMinBand = 0;

                for (int tsIndex = 0; tsIndex < timestamps.Length; tsIndex++)
                {
                    double newvalue = values[tsIndex][idxBand];
                    if (ponderazione != null)
                    {
                        if (unitàDiMisura == UnitàDiMisura.Pressione)
                            newvalue += ponderazione[bands[idxBand]];
                        else
                            newvalue *= ponderazione[bands[idxBand]];
                    }

                    if (newvalue < minBand)
                    {
                        minBand = newvalue;
                        tsMinBand = timestamps[tsIndex];
                        indexMinBand = tsIndex;
                    }
                }

                // With no timestamps the band still adds double.MaxValue at index 0.
                minimo.Add((tsMinBand, minBand, indexMinBand));
            }

            retMedi.Add(SpettriMediEnum.Minimo, minimo);
        }
        catch (Exception ex)
        {
            log.Error(ex);
            throw;
        }

        return retMedi;
    }

    /// <summary>
    /// Metodo che calcola il sonogramma dei minimi
    /// </summary>
    public static TimeHistory CalcolaSonogrammaDeiMinimi(SpettroDeiMinimiParam param, List<IntervalloDateTime> maschere)
    {
        log.Debug("Begin");
        var serieDeiMinimi = new TimeHistory();

        try
        {
            // Every row starts as an independent zero vector, so timestamps outside all intervals
            // or masked stay at zero.
            serieDeiMinimi = new TimeHistory(param.Serie.Count);
            serieDeiMinimi.Period = ((MeasureDoc)param.Omc).period;

            var array = param.Omc.bands.Select(b => 0d).ToArray();
            serieDeiMinimi.Timestamps = param.Serie.Timestamps;
            for(int idx = 0; idx < param.Serie.Count; idx++)
                serieDeiMinimi.Values[idx] = array.ToArray();

            //Per ogni intervallo
            foreach (var i in param.Intervalli)
                CalcolaSonogrammaDeiMinimi(serieDeiMinimi, param, i, maschere, param.UnitàDiMisura);
        }
        catch (Exception ex)
        {
            log.Error(ex);
            throw;
        }

        log.Debug("End");

        return serieDeiMinimi;
    }

    private static TimeHistory CalcolaSonogrammaDeiMinimi(TimeHistory serieDeiMinimi, SpettroDeiMinimiParam param, IntervalloDateTime i, List<IntervalloDateTime> maschere, UnitàDiMisura um)
    {
        //Numero di punti per un periodo
        int numPointsPerPeriod = (int)(param.Durata.TotalMilliseconds / ((MeasureDoc)param.Omc).period);

        var indexMin = new List<int>();

        //Calcola ogni timestamp quanto vale il valore più basso
        var currTime = param.UseAllTimeStamps ? i.Start : i.Start + param.Durata;
        for (int currIndex = 0; currIndex < serieDeiMinimi.Timestamps.Length && serieDeiMinimi.Timestamps[currIndex] < i.End; currIndex++)
        {
            if (serieDeiMinimi.Timestamps[currIndex] < currTime)
                continue;

            // A masked point clears the tracked minima, so the next unmasked point recomputes the
            // full window instead of sliding.
            if (IntervalloDateTime.PointIn(maschere, serieDeiMinimi.Timestamps[currIndex], false))
            {
                indexMin.Clear();
                continue;
            }

            
            // Slides the window by one sample, comparing only the entering value with the previous
            // row's minimum.
            if (indexMin.Count > 0)//Ricalcola ogni volta il vettore dei minimi
                VerificaNuovoMinimo(serieDeiMinimi, param, numPointsPerPeriod, currIndex, indexMin);
            else
            {
                //Altrimenti calcola lo spettro minimo salvandomi gli indici in cui si trovano i minimi
                var minimi = GetSpettroMinimo(param.Serie, currIndex, numPointsPerPeriod, param.Omc.bands, um, param.UseAllTimeStamps, maschere);

                if (minimi.Count == 0)
                    break;

                serieDeiMinimi.Values[currIndex] = minimi[SpettriMediEnum.Minimo].Select(s => s.Item2).ToArray();
                // Indices are made absolute by adding currIndex, so they can be compared with
                // currIndex below.
                indexMin = minimi[SpettriMediEnum.Minimo].Select(s => s.Item3 + currIndex).ToList();
            }
            
            //Resetta il vettore degli indici minimi se i minimi sono calcolati con timestamp dopo l'indice corrente
            //Se non ricordo male questo serve a resettare la situazione se gli indici sono quelli attuali
            if (indexMin.Min() == currIndex)
                indexMin = new List<int>();
        }

        return serieDeiMinimi;
    }

    private static void VerificaNuovoMinimo(TimeHistory serieDeiMinimi, SpettroDeiMinimiParam param, int numPointsPerPeriod, int index, List<int> indexMin)
    {
        // With UseAllTimeStamps the window runs forward, so the entering sample is at its far end;
        // otherwise the current sample enters.
        int indexValory = param.UseAllTimeStamps ? index + numPointsPerPeriod - 1 : index;
        // Past the end of the series, the previous row is reused, so the minimum carries over
        // unchanged.
        var spettroNew = indexValory < param.Serie.Count ? param.Serie.Values[indexValory] : serieDeiMinimi.Values[index - 1]; //try get index valore

        for (int currBand = 0; currBand < param.Omc.bands.Count; currBand++)
        { //Altrimenti passa direttamente alla seguente
            // Relies on row index-1 already being computed, which holds because a slide only
            // follows a computed point.
            serieDeiMinimi.Values[index][currBand] = serieDeiMinimi.Values[index - 1][currBand];

            if (spettroNew[currBand] < serieDeiMinimi.Values[index - 1][currBand])
            {
                //Se il nuovo valore entrante è minore dell'attuale minimo lo sostituisce
                serieDeiMinimi.Values[index][currBand] = spettroNew[currBand];
                //Da settare l'indice nella lista index minimi
                indexMin[currBand] = indexValory;
            }
        }
    }

    public static TimeHistory FiltraSonogramma(FiltriSonogrammaParam param)
    {
        TimeHistory retSonogramma = new()
        {
            Period = param.Serie.Period,
            Timestamps = new DateTime[param.Serie.Timestamps.Length],
            Values = new double[param.Serie.Timestamps.Length][],
            ValoreSpicco = param.ValoreSpicco
        };

        // Each row gets its own copy; bands that are not peaks stay at zero.
        var array = param.Bands.Select(b => 0d).ToArray();
        for (int idx = 0; idx < param.Serie.Timestamps.Length; idx++)
        {
            DateTime currTime = param.Serie.Timestamps[idx];
            retSonogramma.Timestamps[idx] = currTime;
            retSonogramma.Values[idx] = array.ToArray();
            VerificaSpicco(param, retSonogramma, idx);
        }

        return retSonogramma;
    }

    private static void VerificaSpicco(FiltriSonogrammaParam param, TimeHistory ret, int idxValue)
    {
        for (int bIndex = 0; bIndex < param.Bands.Count; bIndex++)
        {
            // Edge bands have one neighbour only, so a peak needs to exceed just that neighbour by
            // ValoreSpicco. Requires at least two bands, or the neighbour index goes out of range.
            if (bIndex == 0 && param.Serie.Values[idxValue][bIndex] - param.Serie.Values[idxValue][bIndex + 1] >= param.ValoreSpicco)
                ret.Values[idxValue][bIndex] = param.Serie.Values[idxValue][bIndex];
            else if (bIndex == param.Bands.Count - 1 && param.Serie.Values[idxValue][bIndex] - param.Serie.Values[idxValue][bIndex - 1] >= param.ValoreSpicco)
                ret.Values[idxValue][bIndex] = param.Serie.Values[idxValue][bIndex];
            else if (0 < bIndex && bIndex < param.Bands.Count - 1)
            {
                // An inner band counts as a tonal peak only when it exceeds both neighbours by at
                // least ValoreSpicco, e.g. 70 dB between 62 and 63 dB with ValoreSpicco 5.
                if (param.Serie.Values[idxValue][bIndex] - param.Serie.Values[idxValue][bIndex - 1] >= param.ValoreSpicco &&
                    param.Serie.Values[idxValue][bIndex] - param.Serie.Values[idxValue][bIndex + 1] >= param.ValoreSpicco)
                {
                    ret.Values[idxValue][bIndex] = param.Serie.Values[idxValue][bIndex];
                }
            }
        }
    }

    public static GlobaliPonderati CalcolaGlobali(List<double> valoriSingoli, List<double> bands, Dictionary<string, Ponderazione> ponderazioni, Dictionary<string, bool> abilitati,
                                                       List<int> frequenzeUser, string pondUser, UnitàDiMisura um, ScalaGrafica sg, bool pieno)
    {
        // Sorts the caller's list in place, so frequenzeUser[0] and [1] bound a band-index range.
        frequenzeUser.Sort();
        var ret = new GlobaliPonderati(abilitati, pieno);

        switch (um)
        {
            case UnitàDiMisura.Pressione:
                ret = CalcolaGlobalidB(valoriSingoli, bands, ponderazioni, frequenzeUser, pondUser, ret);
                break;
            case UnitàDiMisura.Pascal:
                ret = CalcolaGlobaliPa(valoriSingoli, bands, ponderazioni, frequenzeUser, pondUser, ret, sg);
                break;
            default:
                ret = CalcolaGlobalidB(valoriSingoli, bands, ponderazioni, frequenzeUser, pondUser, ret);
                break;
        }

        return ret;
    }

    private static GlobaliPonderati CalcolaGlobalidB(List<double> valoriSingoli, List<double> bands, Dictionary<string, Ponderazione> ponderazioni, List<int> frequenzeUser, string pondUser, GlobaliPonderati ret)
    {
        for(int idx = 0; idx < bands.Count; idx++)
        {
            // A band missing from the curve gets negative infinity, so it adds 10^-inf = 0 to the
            // energy sum.
            double pa = ponderazioni["A"].Curve.ContainsKey(bands[idx]) ? valoriSingoli[idx] + ponderazioni["A"].Curve[bands[idx]] : double.NegativeInfinity;
            ret.A += Math.Pow(10, pa / 10);

            double pc = ponderazioni["C"].Curve.ContainsKey(bands[idx]) ? valoriSingoli[idx] + ponderazioni["C"].Curve[bands[idx]] : double.NegativeInfinity;
            ret.C += Math.Pow(10, pc / 10);

            ret.Z += Math.Pow(10, valoriSingoli[idx] / 10);

            //Se sono entrambi minori di 0 non significano niente. Quando cambio pesatura devono rimanere quelli impostati.
            if(frequenzeUser.Where(fu => fu >= 0).Count() == 2)
            {
                if (frequenzeUser[0] <= idx && idx <= frequenzeUser[1])
                {
                    double pUser = pondUser == "Z" ? valoriSingoli[idx] : ponderazioni[pondUser].Curve.ContainsKey(bands[idx]) ? valoriSingoli[idx] + ponderazioni[pondUser].Curve[bands[idx]] : double.NegativeInfinity;
                    ret.User += Math.Pow(10, pUser / 10);
                }
            }
        }

        // A total of zero stays 0 instead of taking log10 of zero.
        if (ret.A > 0)
            ret.A = 10 * Math.Log10(ret.A);
        if (ret.C > 0)
            ret.C = 10 * Math.Log10(ret.C);
        if (ret.Z > 0)
            ret.Z = 10 * Math.Log10(ret.Z);
        if (ret.User > 0)
            ret.User = 10 * Math.Log10(ret.User);

        return ret;
    }

    private static GlobaliPonderati CalcolaGlobaliPa(List<double> valoriSingoli, List<double> bands, Dictionary<string, Ponderazione> ponderazioni, List<int> frequenzeUser, string pondUser, GlobaliPonderati ret, ScalaGrafica sg)
    {
        for (int idx = 0; idx < bands.Count; idx++)
        {
            ret.A += ponderazioni["A"].CurvePa.ContainsKey(bands[idx]) ? valoriSingoli[idx] * ponderazioni["A"].CurvePa[bands[idx]] : 0;
            ret.C += ponderazioni["C"].CurvePa.ContainsKey(bands[idx]) ? valoriSingoli[idx] * ponderazioni["C"].CurvePa[bands[idx]] : 0;
            ret.Z += valoriSingoli[idx];

            //Se sono entrambi minori di 0 non significano niente. Quando cambio pesatura devono rimanere quelli impostati.
            if (frequenzeUser.Where(fu => fu >= 0).Count() == 2)
            {
                if (frequenzeUser[0] <= idx && idx <= frequenzeUser[1])
                {
                    double pUser = pondUser == "Z" ? valoriSingoli[idx] : ponderazioni[pondUser].CurvePa.ContainsKey(bands[idx]) ? valoriSingoli[idx] * ponderazioni[pondUser].CurvePa[bands[idx]] : 0;
                    ret.User += pUser;
                }
            }
        }

        // Logarithmic scale applies a plain log10 without the factor of 10, and a zero total gives
        // negative infinity.
        if (sg == ScalaGrafica.Logaritmica)
        {
            ret.A = Math.Log10(ret.A);
            ret.C = Math.Log10(ret.C);
            ret.Z = Math.Log10(ret.Z);
            ret.User = Math.Log10(ret.User);
        }

        return ret;
    }
}

public class SpettroDeiMinimiParam
{
    /// <summary>
    /// Serie dei dati che verranno mediati
    /// </summary>
    public TimeHistory Serie { get; set; }
    /// <summary>
    /// Intervalli di tempo su cui verrà calcolato il sonogramma dei minimi
    /// </summary>
    public List<IntervalloDateTime> Intervalli { get; set; }
    /// <summary>
    /// OctaveMeasureDoc contenente tutte le informazioni utili per chiudere la media temporale
    /// prima che inizi un nuovo periodo da mediare
    /// </summary>
    public OctaveMeasureDoc Omc { get; set; }
    /// <summary>
    /// Durata del periodo da mediare escludendo l'endpoint
    /// </summary>
    public TimeSpan Durata { get; set; }
    /// <summary>
    /// Usa tutti i timestamps come punti iniziali
    /// </summary>
    public bool UseAllTimeStamps { get; set; }
    /// <summary>
    /// Indica se si sta lavorando su delle pressioni o su degli spl.
    /// </summary>
    public UnitàDiMisura UnitàDiMisura { get; set; }
}

public class FiltriSonogrammaParam
{
    /// <summary>
    /// Sonogramma da filtrare
    /// </summary>
    public TimeHistory Serie { get; set; }
    /// <summary>
    /// Parametro valore spicco di riferimento
    /// </summary>
    public double ValoreSpicco { get; set; }
    /// <summary>
    /// Lista di tutte le bande usate
    /// </summary>
    public List<double> Bands { get; set; }
}

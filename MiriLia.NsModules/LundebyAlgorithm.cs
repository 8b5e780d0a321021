/*
 * Finds, for one band of a multi-band time history, the source index where the useful decay ends
 * and background noise takes over, together with that noise level. GetBackwardIntegrationLimit
 * masks the band, drops the leading background found by GetFondoInterval and keeps the rest in
 * _thDecay. With no plot it runs every step at once; with a plot, each step waits for a call to
 * Next. Next moves _status through these steps in order: smoothing, a preliminary noise level, a
 * decay line, a re-smoothing, then up to five refinements of level and line. The steps share
 * _avgSquared, _noiseLevel, _rd, _crossPoint, _left and _top, so they must run in that order.
 */
using MiriLia.NsModules;
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using Raven.Client.Documents.Queries;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriLia.NsModules
{
    /// <summary>
    /// Raises a property change for CanNext so a bound view can disable stepping once the sequence
    /// ends.
    /// </summary>
    public class LundebyAlgorithm : ViewModelBase
    {
        /// <summary>
        /// Define Lundeby iteration states
        /// </summary>
        private const int STATUS_INIT = 0;

        /// <summary>
        /// Each value names the last step Next completed; Next moves from each one to the following
        /// one, and no case handles STATUS_END, so Next does nothing after it.
        /// </summary>
        private const int STATUS_PRELIMINARYAVGSQUARED = 1;
        private const int STATUS_PRELIMINARYNOISELEVEL = 2;
        private const int STATUS_PRELIMINARYDECAYLINE = 3;
        private const int STATUS_ITERATION = 4;
        private const int STATUS_END = 5;

        /// <summary>
        /// _thDecay stays null until GetBackwardIntegrationLimit finds a decay, and Next does
        /// nothing while it is null.
        /// </summary>
        private TimeHistory _thDecay = null;
        private TimeHistory _avgSquared = null;

        private TimeHistory _thSource;

        private int _status;

        /* Lunedeby */
        private double _noiseLevel;

        /// <summary>
        /// _crossPoint is the OLE Automation date at which the decay line reaches _noiseLevel, and
        /// NaN means the line never reaches it. _left and _top are the first smoothed sample's time
        /// and level, and every decay line is drawn from them.
        /// </summary>
        private double _crossPoint;
        private double _left;
        private double _top;
        RettaDiDecadimento _rd = null;

        private IPlotLundeby _plot;
        /// <summary>
        /// Stays -1 outside the iteration phase and counts completed refinements inside it.
        /// </summary>
        int _iteration = -1;
        /// <summary>
        /// Kept so DefinitiveAvgSquared can remove the preliminary curve from the plot.
        /// </summary>
        string _preliminaryAvgId = string.Empty;

        public LundebyAlgorithm(TimeHistory thSource, IPlotLundeby plot = null)
        {
            _thSource = thSource;
            _plot = plot;
        }
        bool _canNext = true;
        public bool CanNext
        {
            get
            {
                return _canNext;
            }
            set
            {
                _canNext = value;
                OnPropertyChanged("CanNext");
            }
        }

        /// <summary>
        /// Misura il livello del segnale mediando i campioni tra due indici (di default l'ultimo dieci per cento, o il primo se left)
        /// </summary>
        /// <param name="th">Time hitory di input</param>
        /// <param name="tenPercIndex">Indice del primo campione</param>
        /// <param name="endIndex">Indice di fine intervallo</param>
        /// <param name="left">Usa il primo dieci per cento invece dell'ultimo</param>
        /// <returns>Livello del segnale in Leq</returns>
        public static double LastTenPercLevel(TimeHistory th, int tenPercIndex = -1, int endIndex = -1, bool left = false)
        {
            // The range end is exclusive. With 100 samples, the default right window takes indices
            // 90 to 98 and the left window takes 0 to 9.
            if (tenPercIndex == -1)
                tenPercIndex = left ? 0 : (int)Math.Floor(th.Count * 0.9);
            if (endIndex == -1)
                endIndex = left ? (int)Math.Floor(th.Count * 0.1) : th.Count - 1;

            return FunzioniMatematiche.MediadB(th.FirstValues.Take(tenPercIndex..endIndex).ToArray());
        }

        /// <summary>
        /// E' la funzione principale che calcola quella parte del segnale utile per la stima di T60
        /// </summary>
        /// <param name="band">Indice della banda</param>
        /// <param name="masks">Elenco delle mascherature temporali per isolare la fase utile del segnale</param>
        public (int limitIndex, double fondoVal) GetBackwardIntegrationLimit(int band, List<IntervalloDateTime> masks)
        {
            // This default (last index, level 0) is returned for a band out of range, when no
            // decay is found, or in plot mode.
            var ret = (_thSource.Count - 1, 0.0);
            _status = STATUS_INIT;
            if (0 <= band && band < _thSource.Rank)
            {
                TimeHistory th = _thSource.GetSingleValueTimehistory(band).Maschera(masks);
                var fondo = GetFondoInterval(th, 0);
                // A fineIndex of -1 means no end to the leading background was found. The check
                // also needs a sample after it to start the decay.
                if (0 <= fondo.fineIndex && fondo.fineIndex + 1 < _thSource.Count)
                {
                    _thDecay = th.Filtra(new IntervalloDateTime(th.Timestamps[fondo.fineIndex + 1], th.LastTimestamp()), false);
                    if (_thDecay?.Count > 0)
                    {
                        // In plot mode ret stays at its default, and the steps are left to Next.
                        if (_plot != null)
                        {
                            _plot?.TimeHistory(_thDecay, Guid.NewGuid().ToString(), "T60", 31.25, UnitàDiMisura.Db, true);
                        }
                        else
                            ret = GetBackwardIntegrationLimitAutomatic();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Rebuilds _thDecay for the band with no masks. In the plot-free case this also runs the
        /// whole automatic pass, whose result is discarded.
        /// </summary>
        public void Reset(int band = 0)
        {
            _status = STATUS_INIT;
            _iteration = -1;
            CanNext = true;
            if (_thSource != null)
                GetBackwardIntegrationLimit(band, null);
        }

        /// <summary>
        /// Scatena STEP per rimuovere il rumore di fondo dal segnale
        /// </summary>
        public void Next()
        {
            if (_thDecay != null)
            {
                switch (_status)
                {
                    case STATUS_INIT:
                        PreliminaryAvgSquared();
                        _status = STATUS_PRELIMINARYAVGSQUARED;
                        break;
                    case STATUS_PRELIMINARYAVGSQUARED:
                        PreliminaryNoiseLevel();
                        _status = STATUS_PRELIMINARYNOISELEVEL;
                        break;
                    case STATUS_PRELIMINARYNOISELEVEL:
                        PreliminaryDecayLine();
                        // A NaN cross point leaves nothing to refine, so the sequence ends here
                        // and stepping is disabled.
                        _status = double.IsNaN(_crossPoint)? STATUS_END: STATUS_PRELIMINARYDECAYLINE;
                        if (_status == STATUS_END)
                            CanNext = false;
                        break;
                    case STATUS_PRELIMINARYDECAYLINE:
                        DefinitiveAvgSquared();
                        _status = STATUS_ITERATION;
                        _iteration = 0;
                        break;
                    case STATUS_ITERATION:
                        {
                            double prevNoiseLevel = _noiseLevel;
                            Iteration();
                            _iteration++;

                            // Stops after the fifth refinement, or when a refinement leaves the
                            // noise level exactly unchanged, or when the new line no longer
                            // crosses it.
                            if(_iteration == 5 || prevNoiseLevel == _noiseLevel || double.IsNaN(_crossPoint))
                            {
                                _iteration = -1;
                                CanNext = false;
                                _status = STATUS_END;
                            }
                        }
                        break;
                };
            }
        }

        /// <summary>
        /// Index 0 looks for leading background scanning forward; any other index looks for
        /// trailing background scanning back from the end. fondoVal is the level of the first or
        /// last ten percent plus 5 dB. fineIndex stays -1 for an empty signal or an index out of
        /// range.
        /// </summary>
        public static (IntervalloDateTime intervallo, int fineIndex) GetFondoInterval(TimeHistory signal, int index)
        {
            var ret = (new IntervalloDateTime(), -1);
            double fondoVal = LastTenPercLevel(signal, left: index == 0) + 5.0;
            if (signal?.Count > 0 && index >= 0 && index <= signal.Count)
            {
                ret.Item1.Max = fondoVal;
                if (index == 0)
                    ret = GetFondoBefore(signal, index, ret, fondoVal);
                else
                    ret = GetFondoAfter(signal, index, ret, fondoVal);
            }

            return ret;
        }

        private static (IntervalloDateTime intervallo, int fineIndex) GetFondoAfter(TimeHistory signal, int index, (IntervalloDateTime intervallo, int fineIndex) ret, double fondoVal)
        {
            // The starting result is a fallback: the last 10 samples, or the last 2 when index
            // lies inside the last 10. It is replaced only when a run of ten samples above
            // fondoVal is collected while scanning back.
            int numTimestampCount = 10;
            List<int> numTimestamp = new List<int>();
            ret.Item2 = index < signal.Count - 10 ? signal.Count - 10 : signal.Count - 2;
            ret.Item1.Start = signal.Timestamps[ret.Item2];
            ret.Item1.End = signal.LastTimestamp();
            int count = 0;
            int countMedia = 0;
            double avg = fondoVal;
            int minLevelCount = 3; // numero di campioni sotto il rumore di fondo prima di reset
            int minLevelAverage = 5; // numero di campioni sotto la media prima di reset
            int countAvg = 4; // numero di campioni per il calcolo della media
            for (int i = signal.Count - 1; i > index; i--)
            {
                // After more than countAvg samples have been scanned, avg becomes the dB mean of
                // the four samples just after i. For Count 100 and i 94, that is indices 95 to 98.
                if (signal.Count - 1 - i > countAvg)
                    avg = FunzioniMatematiche.MediadB(signal.Values.Skip(i + 1).Take(countAvg).Select(v => v[0]).ToArray());
                // Because of short-circuiting, count only grows for samples below fondoVal, and
                // countMedia only grows when the first test fails. More than 3 samples below
                // background, or more than 5 below the running mean, discard the run collected so
                // far.
                if ((signal.Values[i][0] < fondoVal && ++count > minLevelCount) || (signal.Values[i][0] < avg && ++countMedia > minLevelAverage))
                {
                    // numero massimo di campioni sotto la media o numero massimo di campioni sotto il rumore di fondo raggiunto, ricomincio il conteggio
                    numTimestamp.Clear();
                    count = 0;
                    countMedia = 0;
                }
                else if (signal.Values[i][0] > fondoVal)
                {
                    count = 0;
                    if (numTimestamp.Count < numTimestampCount)
                    {
                        // aggiungo i campioni sopra il rumore di fondo
                        numTimestamp.Add(i);
                    }
                    else
                    {
                        // numero timestamp sufficienti controllo la media e imposto fine intervallo
                        ret.Item2 = numTimestamp[0];
                        // numTimestamp[0] is the first index collected, so it is the highest index
                        // of the run.
                        ret.Item1.Start = signal.Timestamps[ret.Item2];
                        double avgTimestamp = FunzioniMatematiche.MediadB(numTimestamp.Select(n => signal.Values[n][0]).ToArray());
                        // The run is kept only when its dB mean is at least 5 dB above fondoVal,
                        // that is 10 dB above the ten-percent level.
                        if (fondoVal + 5.0 <= avgTimestamp)
                            break;
                        else
                        {
                            // Reset
                            numTimestamp.Clear();
                            count = 0;
                            countMedia = 0;
                        }

                    }
                }
            }

            return ret;
        }

        private static (IntervalloDateTime intervallo, int fineIndex) GetFondoBefore(TimeHistory signal, int index, (IntervalloDateTime intervallo, int fineIndex) ret, double fondoVal)
        {
            // The threshold is raised to 40 dB below the maximum when it is lower. For a maximum
            // of 90 and a fondoVal of 45, it becomes 50.
            ret.Item1.Start = signal.Timestamps[index];
            int count = 0;
            var maxVal = signal.Values.Max(x => x[0]);
            if (fondoVal < maxVal - 40)
                fondoVal = maxVal - 40;
            for (int i = index; i < signal.Count; i++)
            {
                if (signal.Values[i][0] >= fondoVal)
                {
                    // The fourth consecutive sample at or above the threshold ends the search, and
                    // fineIndex is the first of the four. If samples 7 to 10 qualify, fineIndex is
                    // 7. With no such run, fineIndex stays -1.
                    if (++count > 3)
                    {
                        ret.Item2 = i - 3 >= 0 ? i - 3 : 0;
                        ret.Item1.End = signal.Timestamps[ret.Item2];
                        break;
                    }
                }
                else
                    count = 0;
            }
            return ret;
        }

        private (int limitIndex, double fondoVal) GetBackwardIntegrationLimitAutomatic()
        {
            var ret = (-1, _noiseLevel);
            try
            {
                // Each Next call advances _status, and the iteration stops after at most five
                // refinements, so this loop ends.
                while (_status != STATUS_END)
                    Next();
                if (!double.IsNaN(_crossPoint))
                {
                    // The cross point is an OLE Automation date, turned back into the timestamp
                    // passed to IndexOf here.
                    DateTime crospPointTimestamp = DateTime.FromOADate(_crossPoint);
                    // IndexOf is called on _thSource, so the index refers to the unmasked source,
                    // not to _thDecay.
                    ret = (_thSource.IndexOf(crospPointTimestamp), _noiseLevel);
                }
                return ret;
            }
            catch (Exception exe)
            {
                // Wraps any failure with the cross point and status, and keeps the failure as the
                // inner exception.
                throw new Exception($"crosspoint={_crossPoint} - status={_status}", exe);
            }
        }

        private void PreliminaryAvgSquared()
        {
            if (_thDecay?.Count > 0)
            {
                // A first pass with a period argument of -1. DefinitiveAvgSquared redoes it with a
                // period derived from the decay line.
                _avgSquared = FunzioniMatematiche.AvgSquared(_thDecay, -1, 3);
                if (_avgSquared?.Count > 0)
                {
                    _preliminaryAvgId = Guid.NewGuid().ToString();
                    _plot?.TimeHistory(_avgSquared, _preliminaryAvgId, "AvgSquaredInit", _avgSquared.Period, UnitàDiMisura.Db, true);
                }
            }
        }

        private void PreliminaryNoiseLevel()
        {
            if (_avgSquared != null)
            {
                // No line exists yet, so the level comes from the last ten percent of the smoothed
                // signal.
                _noiseLevel = EstimateNoiseLevel(_avgSquared).noiseLevel;
                _plot?.AddNoiseLevel(_noiseLevel);
            }
        }

        private void PreliminaryDecayLine()
        {
            if (_avgSquared != null)
            {
                _left = _avgSquared.FirstTimstamp().ToOADate();
                _top = _avgSquared.FirstValue()[0];
                // The line runs from (_left, _top) to the first point where the signal drops to 5
                // dB above the noise, and the cross point is where it meets the noise level.
                var fv = _avgSquared.GetFirstTimestampFromValue(_noiseLevel + 5.0);
                _rd = RettaDiDecadimento.FromDinamicaRect(_left, _top, fv.timestamp.ToOADate(), _avgSquared.Values[fv.index][0], _top - 60.0);
                _crossPoint = _rd.X(_noiseLevel);
                if (!double.IsNaN(_crossPoint))
                    _plot?.DrawDecayLine(_rd, (_left, _avgSquared.LastTimestamp().ToOADate()), _crossPoint, _noiseLevel);
            }
        }

        /// <summary>
        /// Without a line, the window runs from floor(0.9·Count) to the last index. With a line and
        /// a positive startPoint, it starts at the cross point instead. The level is 0 when the
        /// window is empty or starts at index 0.
        /// </summary>
        private (double noiseLevel, int limitIndex) EstimateNoiseLevel(TimeHistory th, double startPoint = 0, RettaDiDecadimento rd = null)
        {
            var tenPerc = (int)Math.Floor(th.Count * 0.9);
            var minSamples = th.Count * 0.1;
            var limitIndex = th.Count - 1;
            if (rd != null && startPoint > 0)
            {
                // twoBkgEstimatePosition
                var y = rd.Y(startPoint);
                tenPerc = th.IndexOf(DateTime.FromOADate(_crossPoint));
                // The window end is tried from 10 dB down to 5 dB below the line value at
                // startPoint. The first one more than ten percent of the samples past the cross
                // point is kept; a point past the last sample ends the window at the last sample.
                for (int i = 10; i >= 5; i--)
                {
                    var x = rd.X(y - i);
                    limitIndex = th.IndexOf(DateTime.FromOADate(x), false);
                    if (limitIndex < 0)
                        limitIndex = th.Count - 1;
                    // For 200 samples, minSamples is 20, so a window end is accepted once more
                    // than 20 samples lie past the cross point.
                    if ((limitIndex - tenPerc) > minSamples)
                        break;
                }
                // A cross point at or past the window end leaves no refined window, so the last
                // ten percent is used as at first.
                if (tenPerc >= limitIndex)
                {
                    tenPerc = (int)Math.Floor(th.Count * 0.9);
                    limitIndex = th.Count - 1;
                }
            }
            var ret = (0.0, limitIndex);
            if (0 < tenPerc && tenPerc < limitIndex)
                ret.Item1 = LastTenPercLevel(th, tenPerc, limitIndex);

            return ret;
        }

        private void DefinitiveAvgSquared()
        {
            if (_avgSquared != null)
            {
                if ((_rd == null || _rd.Slope != 0.0) && _thDecay != null)
                {
                    var period = _thDecay.Period;
                    // Tries i from 10 down to 5 and keeps the first length below five sample
                    // periods. If none qualifies, the value for i = 5 is kept. With a 0.1 period:
                    // 0.8 for i = 10 and 0.45 for i = 9 gives 0.45.
                    for (int i = 10; i > 4; i--)
                    {
                        period = _rd.GetLenghtIntervalX(i, _thDecay.Period);
                        if (period < _thDecay.Period * 5.0)
                            break;
                    }
                    _avgSquared = FunzioniMatematiche.AvgSquared(_thDecay, period, 3);
                    if (_avgSquared?.Count > 0)
                    {
                        // Replaces the preliminary curve so only the latest smoothing is shown.
                        _plot?.ClearSignal(_preliminaryAvgId);
                        _plot?.TimeHistory(_avgSquared, Guid.NewGuid().ToString(), "AvgSquared next", _avgSquared.Period, UnitàDiMisura.Db, false);
                    }
                }
            }
        }

        private void Iteration()
        {
            if (_avgSquared?.Count > 0 && _rd != null)
            {
                // The noise is re-estimated in a window that starts at the previous cross point.
                _noiseLevel = EstimateNoiseLevel(_avgSquared, _crossPoint, _rd).noiseLevel;
                _plot?.AddNoiseLevel(_noiseLevel);
                var fv = _avgSquared.GetFirstTimestampFromValue(_noiseLevel + 5.0);
                // Unlike the preliminary line, the second point uses noise plus 5 dB as its level
                // rather than the sample value found there.
                _rd = RettaDiDecadimento.FromDinamicaRect(_left, _top, fv.timestamp.ToOADate(), _noiseLevel + 5.0, _top - 60.0);
                _crossPoint = _rd.X(_noiseLevel);
                if (!double.IsNaN(_crossPoint))
                    _plot?.DrawDecayLine(_rd, (_left, _avgSquared.LastTimestamp().ToOADate()), _crossPoint, _noiseLevel);
            }
        }
    }
}

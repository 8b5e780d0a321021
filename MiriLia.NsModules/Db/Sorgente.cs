/*
 * Sorgente keeps a list of date-time intervals and derives from them a first and last instant, an
 * interval count and a total duration. These are recomputed whenever an interval raises
 * PropertyChanged or SetIstanteInizialeEFinale is called. The intervals can be clipped to a
 * window, cut into the parts that fall inside daily time bands (FasciaOraria), or split into
 * numbered child Sorgente objects of a fixed period whose Parent points back here.
 * GetIntervalliSerie turns the band pieces into TimeSeriesEntry arrays, either by filtering an
 * already loaded TimeHistory or by loading one through TimeSerie. Adding to or removing from
 * Intervalli raises nothing, so callers must call SetIstanteInizialeEFinale afterwards.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using Raven.Client.Documents;
using Raven.Client.Documents.Linq;
using Raven.Client.Documents.Session;
using Raven.Client.Documents.Session.TimeSeries;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using TimeSeriesEntry = Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry;

namespace MiriLia.NsModules.Db;

[DebuggerDisplay("{Name}")]
public class Sorgente : ViewModelBase
{
    /// <summary>
    /// Reserved Id values; IsAudio, IsNoCode, IsResidualOrNoCode, IsStandardSource and IsResidual
    /// classify a source by comparing Id with these.
    /// </summary>
    public const string ID_RESIDUAL = "#RRRRRRR#";
    public const string ID_NOCODE_SOURCE = "#NCNCNCNCNC#";
    public const string ID_SORGENTE_MISURA_COMPLETA = "#CCCCCCC#";
    public const string ID_NUOVA_SORGENTE = "#NNNNNNN#";
    public const string ID_AUDIO= "#AAAAAAA#";
    public const string ID_POTENTIAL_IMPULSE= "#PIPIPIPI#";
    public const string ID_MANUAL_IMPULSE= "#MIMIMIMI#";

    public const int VERSION = 1;

    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Backing list for Intervalli; the setter and the copy constructor hook OnIntervalloChanged to
    /// its items.
    /// </summary>
    private List<IntervalloDateTime> _intervalli = new ();
    public List<Sorgente> SorgentiComponenti { get; set; } = new ();
    /// <summary>
    /// True when a zero total was set on purpose through SetDurataComplessiva, so the
    /// DurataComplessiva getter returns zero instead of recomputing it.
    /// </summary>
    private bool _durataZero;
    private TimeSpan _durataAttivazioneNelPeriodo = TimeSpan.Zero;
    /// <summary>
    /// Null until first computed; the DurataComplessiva getter fills it lazily from Intervalli.
    /// </summary>
    private TimeSpan? _durataComplessiva;

    /// <summary>
    /// Excluded from JSON; written only by SetIstanteInizialeEFinale and, for child sources, by
    /// GetSorgentiMultiPeriodo, and left at MinValue when there are no intervals.
    /// </summary>
    [JsonIgnore]
    public DateTime IstanteIniziale { get; private set; } = DateTime.MinValue;
    [JsonIgnore]
    public DateTime IstanteFinale { get; private set; } = DateTime.MinValue;
    /// <summary>
    /// Keyed by parameter id, then by level kind; each list holds one value per band, and
    /// SetLivelliPerBanda picks one entry by band index.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, Dictionary<LivelliSorgente, List<object>>> Livelli { get; set; } = new ();
    /// <summary>
    /// Output of SetLivelliPerBanda: for each parameter id, the single value chosen for every level
    /// kind.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, Dictionary<LivelliSorgente, object>> LivelliSingoli { get; set; } = new ();
    [JsonIgnore]
    public Dictionary<string, double> LivelliPerBanda { get; set; } = new ();
    public List<ComponentiImpulsive> Impulsi { get; set; } = new ();
    /// <summary>
    /// Per parameter, a list of cached series; AddEntryCache appends one entry per call.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, List<TimeSerieCache>> EntryCache { get; protected set; } = new ();
    /// <summary>
    /// Zero means unset, in which case DurataImpostata reports DurataComplessiva.
    /// </summary>
    private TimeSpan _durataImpostata = TimeSpan.Zero;

    public Dictionary<string, (double, TimeSpan)> LivelloAmbientale { get; set; } = new ();
    public Dictionary<string, double> LivelloCorretto { get; set; } = new ();
    public List<Dl5SoundTimeSerieValueAttachment> AudioSignal { get; set; } = new ();

    /// <summary>
    /// Specifica la durata del periodo di afflusso sorgente
    ///
    /// Se è il risultato di un GetSorgenteConRipetizioni avrà una durata inferiore alla durata del periodo di
    /// osservazione temporale.
    /// </summary>
    [JsonIgnore]
    public TimeSpan DurataPeriodo { get; set; } = TimeSpan.Zero;

    public Sorgente() {}

    /// <summary>
    /// Properties of primitive type (int, bool, double and the like) are copied by reflection only
    /// when src's property is writable, which leaves out the computed bool properties. Strings and
    /// TimeSpans are not primitive, so Id, Name, Description and DurataAttivazioneNelPeriodo are
    /// not copied and stay at their defaults unless the caller sets them afterwards, as
    /// GetSorgentiMultiPeriodo does. A null src gives an empty instance.
    /// </summary>
    public Sorgente(Sorgente src)
    {
        if (src != null)
        {
            foreach (PropertyInfo pi in GetType().GetProperties())
            {
                if (pi.PropertyType.IsPrimitive)
                {
                    if (src.GetType().GetProperty(pi.Name)?.CanWrite == true)
                    {
                        pi.SetValue(this, pi.GetValue(src));
                    }
                }
            }

            // The parameters are rebuilt through the SourceParameters constructor rather than by
            // sharing src's instance.
            Parameters = new SourceParameters(src.Parameters);

            // This instance subscribes to change events of each new copy, so editing a copied
            // interval recomputes start, end and duration here and not in src.
            Intervalli = new List<IntervalloDateTime>();
            // Assigning an empty list first means the setter subscribes nothing, so each copied
            // interval is subscribed exactly once, in this loop.
            foreach (IntervalloDateTime ii in src.Intervalli)
            {
                IntervalloDateTime ci = new IntervalloDateTime(ii);
                ci.PropertyChanged += OnIntervalloChanged;
                Intervalli.Add(ci);
            }

            // The list is new but holds the same component Sorgente objects as src, so changes to
            // a component show in both.
            foreach (Sorgente ss in src.SorgentiComponenti)
            {
                SorgentiComponenti.Add(ss);
            }

            // Only the outer dictionary is new; the inner per-level dictionaries and their lists
            // are shared with src.
            foreach (KeyValuePair<string, Dictionary<LivelliSorgente, List<object>>> ll in src.Livelli)
            {
                Livelli.Add(ll.Key, ll.Value);
            }

            // Impulsi, Tonali and, further down, AudioSignal are the same references as in src,
            // not copies.
            Impulsi = src.Impulsi;

            Tonali = src.Tonali;

            // Each cache entry is rebuilt with its own Intervalli list and, when non-empty, its
            // own Fasce list, while Values is shared with src.
            foreach (KeyValuePair<string, List<TimeSerieCache>> kv in src.EntryCache)
            {
                List<TimeSerieCache> le = new List<TimeSerieCache>();
                foreach (TimeSerieCache ck in kv.Value)
                {
                    TimeSerieCache cl = new TimeSerieCache
                    {
                        Intervalli = ck.Intervalli.ToList(),
                        Values = ck.Values
                    };

                    if (ck.Fasce?.Count > 0)
                    {
                        cl.Fasce = ck.Fasce.ToList();
                    }

                    le.Add(cl);
                }
                EntryCache.Add(kv.Key, le);
            }

            Parent = src.Parent;
            IsResiduo = src.IsResiduo;

            // The setter keeps the value only if it exceeds DurataComplessiva, which here is
            // computed from the copied intervals; when src had no explicit value,
            // src.DurataImpostata equals that same total, nothing is stored, and the copy also
            // falls back to DurataComplessiva.
            DurataImpostata = src.DurataImpostata;

            // Start, end, Ripetizioni and the total are recomputed from the copied intervals,
            // overwriting the Ripetizioni value the reflection loop took from src.
            SetIstanteInizialeEFinale();

            Version = src.Version;
            AudioSignal = src.AudioSignal;

            DurataPeriodo = src.DurataPeriodo;
        }
    }

    public SourceParameters Parameters { get; set; }

    /// <summary>
    /// Setting the list hooks OnIntervalloChanged to every item but does not recompute start, end
    /// or duration; that happens on the next item change or an explicit SetIstanteInizialeEFinale
    /// call.
    /// </summary>
    public List<IntervalloDateTime> Intervalli
    {
        get
        {
            return _intervalli;
        }

        set
        {
            _intervalli = value;
            foreach (IntervalloDateTime i in _intervalli)
            {
                i.PropertyChanged += OnIntervalloChanged;
            }

            OnPropertyChanged();
        }
    }

    public TimeSpan DurataAttivazioneNelPeriodo
    {
        get
        {
            return _durataAttivazioneNelPeriodo;
        }

        set
        {
            _durataAttivazioneNelPeriodo = value;
            OnPropertyChanged();
        }
    }

    public TimeSpan DurataComplessiva
    {
        get
        {
            // A stored zero counts as not yet computed unless _durataZero marks it as deliberate.
            // Example: SetDurataComplessiva(TimeSpan.Zero) keeps zero, while
            // SetDurataComplessiva(TimeSpan.Zero, true) makes the next read sum Intervalli again.
            if (_durataComplessiva == null || ((_durataComplessiva == TimeSpan.Zero) && !_durataZero))
            {
                RefreshDurataComplessiva();
            }
            return _durataComplessiva.GetValueOrDefault();
        }
        protected set => _durataComplessiva = value;
    }

    /// <summary>
    /// Numero di volte che la misura è stata ripetuta
    /// </summary>
    [JsonIgnore]
    public int Ripetizioni { get; set; }


    /// <summary>
    /// Both ends are inclusive; this gives the same answer as Contains(DateTime).
    /// </summary>
    public bool InSorgente(DateTime dateTime)
    {
        bool ret = false;
        foreach (IntervalloDateTime ii in Intervalli)
        {
            if (ii.Start <= dateTime && dateTime <= ii.End)
            {
                ret = true;
                break;
            }
        }

        return ret;
    }
    public ComponentiTonali Tonali { get; set; }

    [JsonIgnore]
    public bool IsPartial
    {
        get
        {
            // The pattern is not anchored, so any Id with at least one character followed by a
            // bracketed number, such as the "Id[0]" children made by GetSorgentiMultiPeriodo,
            // counts as partial; "[0]" alone does not.
            Regex r = new Regex(@".+\[\d+\]");
            return r.IsMatch(Id);
        }
    }

    [JsonIgnore]
    public Sorgente Parent { get; set; } = null;

    public bool IsResiduo { get; set; }

    public TimeSpan DurataImpostata
    {
        get
        {
            // Example: with intervals totalling 2 h and nothing set, this reports 2 h; setting 1 h
            // is ignored because the setter stores only values larger than DurataComplessiva,
            // while setting 3 h makes it report 3 h. The setter can never bring it back to or
            // below the interval total.
            return _durataImpostata == TimeSpan.Zero ? DurataComplessiva : _durataImpostata;
        }

        set
        {
            if (value > DurataComplessiva)
            {
                _durataImpostata = value;
            }
        }
    }

    /// <summary>
    /// Numero di campioni
    /// </summary>
    public int NumCampioni { get; set; }

    /// <summary>
    /// Codice colore in formato BGR integer
    /// </summary>
    public int Color { get; set; }

    /// <summary>
    /// Indica se la sorgente deve essere mascherata
    /// </summary>
    public bool Maschera { get; set; } = false;

    /// <summary>
    /// Indica se la sorgente può essere spostata o rinominata
    /// </summary>
    public bool IsFissata { get; set; } = false;

    /// <summary>
    /// Versione del Engine Rew alla quale i parametri sono compatibili
    /// </summary>
    public int Version { get; set; }

    [JsonIgnore]
    public bool IsAudio => Id == ID_AUDIO;
    [JsonIgnore]
    public bool NonLivellabile => IsAudio;
    [JsonIgnore]
    public string ParentName
    {
        // Child sources report the parent's name; a source without Parent reports its own.
        get { return Parent != null ? Parent.Name : Name; }
    }

    [JsonIgnore]
    public bool IsResidualOrNoCode => Id == Sorgente.ID_NOCODE_SOURCE || Id == Sorgente.ID_RESIDUAL;
    [JsonIgnore]
    public bool IsNoCode => Id == ID_NOCODE_SOURCE;
    /// <summary>
    /// Only the no-code, residual and complete-measure ids are excluded, so the audio, impulse and
    /// new-source ids count as standard.
    /// </summary>
    [JsonIgnore]
    public bool IsStandardSource => (Id != ID_NOCODE_SOURCE) && (Id != ID_RESIDUAL) && (Id != ID_SORGENTE_MISURA_COMPLETA);

    /// <summary>
    /// Unlike the static overload, this also returns true when the IsResiduo flag is set, whatever
    /// the Id.
    /// </summary>
    public bool IsResidual(bool noCodeAsResidual) => IsResiduo || (Id == ID_RESIDUAL) || (noCodeAsResidual && Id == ID_NOCODE_SOURCE);


    public static bool IsResidual(string id, bool noCodeAsResidual) => (id == ID_RESIDUAL) || (noCodeAsResidual && id == ID_NOCODE_SOURCE);

    /// <summary>
    /// Mette a disposizione i livelli di una banda specifica per il collegamento tra sorgenti
    /// </summary>
    public void SetLivelliPerBanda(string parametroId, int idxBanda, string parametroParentId = null)
    {
        // Entries for parametroId and, when given, parametroParentId are cleared, and the new
        // entry is always stored under parametroId. Levels are read from Livelli under the parent
        // id when one is given, otherwise under parametroId; a missing key leaves an empty
        // dictionary.
        if (LivelliSingoli.ContainsKey(parametroId))
        {
            LivelliSingoli.Remove(parametroId);
        }
        if (parametroParentId != null && LivelliSingoli.ContainsKey(parametroParentId))
        {
            LivelliSingoli.Remove(parametroParentId);
        }

        LivelliSingoli.Add(parametroId, new Dictionary<LivelliSorgente, object>());
        string key = parametroParentId ?? parametroId;

        if (Livelli.ContainsKey(key))
        {
            foreach (KeyValuePair<LivelliSorgente, List<object>> kv in Livelli[key])
            {
                if (LivelliSingoli[parametroId].ContainsKey(kv.Key))
                {
                    LivelliSingoli[parametroId].Remove(kv.Key);
                }

                // Null or empty lists are skipped, and a band index beyond the list falls back to
                // the first value. Example: a list of two values with idxBanda 5 yields element 0.
                if (kv.Value?.Count > 0)
                {
                    LivelliSingoli[parametroId].Add(kv.Key, kv.Value.Count > idxBanda ? kv.Value[idxBanda] : kv.Value[0]);
                }
            }
        }
    }

    /// <summary>
    /// Only the two endpoints of intervallo are tested, inclusively. Example: with a stored
    /// 10:00–11:00, a query of 10:30–12:00 returns true, while 09:00–12:00 returns false because
    /// neither endpoint lies inside.
    /// </summary>
    public bool Contains(IntervalloDateTime intervallo)
    {
        bool ret = false;
        foreach (IntervalloDateTime ii in Intervalli)
        {
            if ((ii.Start <= intervallo.Start && intervallo.Start <= ii.End)
                || ii.Start <= intervallo.End && (intervallo.End <= ii.End))
            {
                ret = true;
                break;
            }
        }
        return ret;
    }

    public bool Contains(DateTime timeStamp)
    {
        bool ret = false;
        foreach (IntervalloDateTime ii in Intervalli)
        {
            if (ii.Start <= timeStamp && timeStamp <= ii.End)
            {
                ret = true;
                break;
            }
        }
        return ret;
    }


    /// <summary>
    /// A zero total with prepareRefresh false is pinned; with prepareRefresh true it is treated as
    /// unset, so the next DurataComplessiva read recomputes from Intervalli. A non-zero value
    /// leaves _durataZero as it was.
    /// </summary>
    public void SetDurataComplessiva(TimeSpan durata, bool prepareRefresh = false)
    {
        if (durata == TimeSpan.Zero)
        {
            _durataZero = !prepareRefresh;
        }
        _durataComplessiva = durata;
    }

    /// <summary>
    /// The total becomes the sum of the interval pieces inside the band; a null band changes
    /// nothing, and a zero result is pinned as a deliberate zero.
    /// </summary>
    public void SetDurataComplessiva(FasciaOraria fo)
    {
        if (fo != null)
        {
            List<IntervalloDateTime> intervalliInFascia = GetIntervalliFascia(fo);
            TimeSpan durata = DurataIntervalli(intervalliInFascia);

            SetDurataComplessiva(durata);
        }
    }

    /// <summary>
    /// Restituisce una lista di TimeSeriesEntry[] in base alle fasce passate come parametro
    ///
    /// Se le fasce sono null e non ci sono intervalli parziali la lista conterrà 1 solo elemento e i serie
    /// conterranno tutti i campioni disponibili
    /// </summary>
    public List<TimeSeriesEntry[]> GetIntervalliSerie(string parameter, string parameterName, List<FasciaOraria> fasce, out List<IntervalloDateTime> nuoviIntervalli, bool unisciIntervalli = false, TimeHistory loadedSerie = null, bool floor = false)
    {
        nuoviIntervalli = new List<IntervalloDateTime>();
        // A null or empty band list is replaced by a single null band, which GetIntervalliFasce2
        // turns into every interval unfiltered; an empty list there would give no intervals at
        // all.
        if (fasce == null || fasce.Count == 0)
        {
            fasce = new List<FasciaOraria> { null };
        }

        List<TimeSeriesEntry[]> tse = new List<TimeSeriesEntry[]>();

        List<IntervalliPerFasciaEGiorno> invs = GetIntervalliFasce2(fasce);
        if (invs?.Count > 0)
        {
            nuoviIntervalli = invs.Select(i => i.Intervallo).ToList();
            // Without a preloaded series, one series is fetched from the first piece's start to
            // the last piece's end and then cut back into pieces.
            if (loadedSerie == null || loadedSerie.Count==0)
            {
                IntervalloDateTime idt = new IntervalloDateTime
                { Start = invs.First().Intervallo.Start, End = invs.Last().Intervallo.End };
                loadedSerie = TimeSerie.GetTimeHistoryByDocId5(parameter, parameterName, new List<IntervalloDateTime> { idt });
            }

            // Gives one array per piece from the loaded series, or, if nothing was loaded, queries
            // TimeSerie directly for the pieces. With no pieces, both the result and
            // nuoviIntervalli are empty.
            tse = loadedSerie?.Count > 0
                ? FiltraSerie(loadedSerie, nuoviIntervalli, floor)
                : TimeSerie.GetAllByDocId4(parameter, parameterName, nuoviIntervalli);
        }

        return tse;
    }

    /// <summary>
    /// Without merging, pieces from different bands are appended one after another and collapsed
    /// ones are dropped; with merging, MergeIntervalli combines them. A null or empty band list
    /// gives every non-collapsed interval.
    /// </summary>
    public List<IntervalloDateTime> GetIntervalliFasce(List<FasciaOraria> fasce, bool unisciIntervalli=false)
    {
        List<IntervalloDateTime> iTs = new List<IntervalloDateTime>();
        if (fasce?.Count > 0)
        {
            foreach (FasciaOraria fo in fasce)
            {
                List<IntervalloDateTime> invs = GetIntervalliFascia(fo);
                if (invs?.Count > 0)
                {
                    if (unisciIntervalli)
                    {
                        iTs = IntervalloDateTime.MergeIntervalli(iTs, invs, false);
                    }
                    else
                    {
                        foreach (IntervalloDateTime i in invs)
                        {
                            if (!i.Collapsed)
                            {
                                iTs.Add(i);
                            }
                        }
                    }
                }
            }
        }
        else
        {
            iTs = GetIntervalliFascia(null);
        }

        return iTs;
    }

    /// <summary>
    /// Restituisce gli intervalli compresi nell'intervallo di input passato come parametro
    /// </summary>
    public List<IntervalloDateTime> FiltraIntervalli(IntervalloDateTime filtro)
    {
        // Each overlapping interval is clipped to filtro into a new object not subscribed to
        // change events. Example: with filter 10:00–11:00, 08:00–12:00 becomes 10:00–11:00 and
        // 10:30–13:00 becomes 10:30–11:00; an interval touching the filter at a single instant
        // gives a zero-length piece.
        List<IntervalloDateTime> iTs = new List<IntervalloDateTime>();

        foreach (IntervalloDateTime idt in Intervalli)
        {
            IntervalloDateTime itf = new IntervalloDateTime();

            if (idt.End >= filtro.Start && idt.Start <= filtro.End)
            {
                // The two branches are complementary, so every added interval gets both bounds.
                if (idt.Start <= filtro.Start)
                {
                    itf.Start = filtro.Start;
                    itf.End = idt.End < filtro.End ? idt.End : filtro.End;
                }
                if (idt.Start > filtro.Start)
                {
                    itf.Start = idt.Start;
                    itf.End = idt.End < filtro.End ? idt.End : filtro.End;
                }

                iTs.Add(itf);
            }
        }

        return iTs;
    }

    public List<IntervalliPerFasciaEGiorno> GetIntervalliFasce2(List<FasciaOraria> fasce)
    {
        // Unlike GetIntervalliFasce, a null or empty band list returns an empty list, not all
        // intervals.
        List<IntervalliPerFasciaEGiorno> iTs = new List<IntervalliPerFasciaEGiorno>();
        if (fasce?.Count > 0)
        {
            foreach (FasciaOraria fo in fasce)
            {
                List<IntervalliPerFasciaEGiorno> invs = GetIntervalliFascia2(fo);
                iTs.AddRange(invs);
            }
        }
        return iTs;
    }

    /// <summary>
    /// Setta le date inizio e fine misura in base al valore minimo e massimo degli intrvalli temporali
    /// coperti dalla sorgente
    /// </summary>
    /// <param name="fasce">Sono utilizzate per trovare data inizio e fine misura in base ad eventuali intervalli
    /// temporali nascosti perchè esterni alle fasce</param>
    public void SetIstanteInizialeEFinale(List<FasciaOraria> fasce = null)
    {
        // Without bands, the first and last items of Intervalli are used as they stand, so the
        // list must be in time order; with bands, the pieces are sorted by start first.
        // Ripetizioni becomes the number of intervals or pieces.
        List<IntervalloDateTime> intervalli = fasce == null
            ? Intervalli
            : GetIntervalliFasce2(fasce).Select(i => i.Intervallo).OrderBy(i => i.Start).ToList();

        // Only the start is relabelled as UTC (same ticks, no conversion); the end keeps its own
        // Kind.
        IstanteIniziale = intervalli?.Count  > 0 ? new DateTime(intervalli.First().Start.Ticks, DateTimeKind.Utc) : DateTime.MinValue;
        IstanteFinale = intervalli?.Count  > 0 ? intervalli.Last().End : DateTime.MinValue;
        Ripetizioni = intervalli?.Count ?? 0;

        // With no intervals the total is set to zero without the deliberate-zero flag, so a later
        // DurataComplessiva read recomputes it from Intervalli.
        RefreshDurataComplessiva(intervalli);
    }

    /// <summary>
    /// Overlapping intervals are counted twice; an empty list gives zero.
    /// </summary>
    public static TimeSpan DurataIntervalli(List<IntervalloDateTime> intervalli)
    {
        TimeSpan durata = TimeSpan.Zero;
        foreach (IntervalloDateTime ii in intervalli)
        {
            durata += (ii.End - ii.Start);
        }

        return durata;
    }

    /// <summary>
    /// Returns this instance followed by child sources, each covering at most one period within an
    /// interval, numbered Id[0], Id[1] and so on across all intervals. Each piece starts one tick
    /// after the previous one ends and is clipped to the interval end and, with bands, to the
    /// band's end for that day; periods for which no band is found are skipped. This instance's
    /// DurataPeriodo is replaced by its total duration.
    /// </summary>
    public List<Sorgente> GetSorgentiMultiPeriodo(int durata, TimeUnit timeUnit, bool intervalloAllargato, IEnumerable<FasciaOraria> fasce, IntervalloDateTime interaMisura = null, DateTime? startPeriodo = null)
    {
        List<Sorgente> componenti = new List<Sorgente>();

        SetIstanteInizialeEFinale();
        componenti.Add(this);
        TimeSpan periodo = FasciaOraria.GetTimeSpanPerDurata(durata, timeUnit);
        int count = 0;

        // Without startPeriodo, MinValue means no interval is skipped or clipped.
        DateTime startDateTime = startPeriodo ?? DateTime.MinValue;

        // interaMisura, when given, replaces all intervals with a single one.
        List<IntervalloDateTime> intervalli = interaMisura != null
            ? new List<IntervalloDateTime> { interaMisura } :
            Intervalli;

        foreach (IntervalloDateTime ii in intervalli)
        {
            DateTime startDt = ii.Start;

            if (ii.End < startDateTime)
            {
                continue;            // salta il ciclo se l'istante finale è precedente all'inizio periodo
            }

            if (startDt < startDateTime && ii.End > startDateTime)
            {
                startDt = startDateTime;        // ricalcola per evitare istanti antecedenti all'inizio periodo
            }

            // start is the anchor passed to GetPeriodo alongside the cursor startDt; it moves only
            // when a piece is cut at a band's day end.
            DateTime start = ii.Start;
            do
            {
                IntervalloDateTime periodoEffettivo = IntervalloDateTime.GetPeriodo(start, startDt, periodo, intervalloAllargato);
                FasciaOraria finestraOraria = FasciaOraria.GetFasciaOraria(startDt, fasce != null ? fasce.ToList() : null);
                // With bands, when GetFasciaOraria finds no band for the cursor, the cursor
                // advances by one period; the check on the interval end stops the loop once the
                // cursor has passed it.
                if (fasce != null && fasce.Count() > 0 && finestraOraria == null)
                {
                    if (startDt >= ii.End)
                    {
                        break;
                    }
                    startDt = startDt + periodo;
                    continue;
                }

                DateTime endDt = periodoEffettivo.End;
                if (finestraOraria != null && periodoEffettivo.End > finestraOraria.DayEnd(startDt))
                {
                    endDt = finestraOraria.DayEnd(startDt);
                    start = endDt;
                }

                IntervalloDateTime ni = new IntervalloDateTime
                {
                    Start = startDt,
                    End = endDt < ii.End ? endDt : ii.End
                };

                // The child is built as a temporary Sorgente and then copied, so its interval is a
                // freshly subscribed copy and its start and end are recomputed; Id and Name are
                // set again because the copy constructor does not copy strings.
                Sorgente ns = new Sorgente(new Sorgente
                {
                    Intervalli = new List<IntervalloDateTime>() { ni },
                    Id = $"{this.Id}[{count}]",
                    Name = $"{this.Name}[{count}]",
                    Parent = this,
                    DurataPeriodo = periodoEffettivo.Durata
                });
                ns.Id = $"{this.Id}[{count}]";
                ns.Name = $"{this.Name}[{count}]";

                // The child's start is widened to the period start only when intervalloAllargato
                // is true, while its end is always set to the period end, which can lie beyond its
                // interval.
                if (intervalloAllargato)
                {
                    ns.IstanteIniziale = periodoEffettivo.Start;
                }

                ns.IstanteFinale = periodoEffettivo.End;
                SetIstanteInizialeEFinale();

                // The next piece starts one tick after this one, so consecutive children never
                // share an instant; once a piece reaches the interval end the loop exits.
                startDt = ns.Intervalli[0].End + TimeSpan.FromTicks(1);
                count++;

                componenti.Add(ns);
            }
            while (startDt < ii.End);

            // trattandosi di ripetizioni duty style rimpiazzo la durata del periodo con la durata complessiva
            DurataPeriodo = DurataComplessiva;
        }

        return componenti;
    }

    /// <summary>
    /// Sorts Intervalli in place, then strictly tests overlap of the span from the first start to
    /// the last end. Example: with 08:00–09:00 and 15:00–16:00 stored, a query of 11:00–12:00
    /// returns true because gaps are ignored; a span ending exactly at the query start returns
    /// false.
    /// </summary>
    public bool IsInIntervallo(IntervalloDateTime intervallo)
    {
        bool ret = Intervalli?.Count > 0;
        if (ret)
        {
            Intervalli.Sort(IntervalloDateTime.Comparison);
            ret = Intervalli.Last().End > intervallo.Start && Intervalli.First().Start < intervallo.End;
        }

        return ret;
    }

    /// <summary>
    /// Only the total is written; _durataZero is left as it is.
    /// </summary>
    private void RefreshDurataComplessiva(IEnumerable<IntervalloDateTime> intervalli=null)
    {
        if (intervalli == null)
        {
            _durataComplessiva = DurataIntervalli(Intervalli);
        }
        else
        {
            _durataComplessiva = DurataIntervalli(intervalli.ToList());
        }
    }

    /// <summary>
    /// Example, for a band of 08:00–18:00 whose DayStart and DayEnd give those times on their
    /// argument's date: an interval from 06:00 on day 1 to 10:00 on day 2 first takes the third
    /// branch, which opens a piece at 08:00 that CercaEnd closes at 18:00, moving the cursor one
    /// tick past; the second branch then opens 08:00 on day 2 and CercaEnd closes it at 10:00,
    /// ending the loop.
    /// </summary>
    private List<IntervalloDateTime> GetIntervalliFascia(FasciaOraria fascia)
    {
        List<IntervalloDateTime> iTs = new List<IntervalloDateTime>();

        if (fascia != null)
        {
            foreach (IntervalloDateTime idt in Intervalli)
            {
                DateTime indexDt = idt.Start;

                // An interval that starts at or after the band's end for its day and ends before
                // the next day's band start is skipped.
                if (idt.End <= fascia.DayStart(indexDt))
                {
                    continue;               // salta se l'iDT è prima dell'inizio fascia
                }

                if (indexDt >= fascia.DayEnd(indexDt) && idt.End <= fascia.DayStart(indexDt).AddDays(1))
                {
                    continue;
                }

                do
                {
                    IntervalloDateTime temp = new IntervalloDateTime();

                    // Branch order: cursor inside today's band; cursor after today's band with the
                    // interval reaching tomorrow's band; cursor before today's band end with the
                    // band starting before the interval ends. If none applies, the interval is
                    // done.
                    if (fascia.DayStart(indexDt) <= indexDt && indexDt <= fascia.DayEnd(indexDt))
                    {
                        temp.Start = indexDt;
                        indexDt = CercaEnd(fascia, idt, indexDt, temp);
                        iTs.Add(temp);
                    }
                    else if (fascia.DayEnd(indexDt) < indexDt && fascia.DayStart(indexDt).AddDays(1) > indexDt && idt.End > fascia.DayStart(indexDt).AddDays(1))
                    {
                        temp.Start = fascia.DayStart(indexDt).AddDays(1);
                        indexDt = CercaEnd(fascia, idt, temp.Start, temp);
                        iTs.Add(temp);
                    }
                    else if (fascia.DayEnd(indexDt) > indexDt && (fascia.DayStart(indexDt) < idt.End))
                    {
                        temp.Start = fascia.DayStart(indexDt);
                        // When today's band start is already behind the cursor, the piece starts
                        // at the next day's band start instead.
                        if (temp.Start < indexDt)
                        {
                            temp.Start = fascia.DayStart(indexDt.AddDays(1));
                        }
                        indexDt = CercaEnd(fascia, idt, temp.Start, temp);
                        iTs.Add(temp);
                    }
                    else
                    {
                        break;
                    }

                } while (indexDt < idt.End);
            }
        }
        else
        {
            // Without a band, collapsed intervals are dropped and the rest are returned as the
            // same instances.
            iTs = Intervalli.Where(i => !i.Collapsed).ToList();
        }

        return iTs;
    }

    /// <summary>
    /// Cutting is delegated to FasciaOraria.Maschera for each interval; without a band every
    /// interval is wrapped as is, collapsed ones included.
    /// </summary>
    private List<IntervalliPerFasciaEGiorno> GetIntervalliFascia2(FasciaOraria fascia)
    {
        List<IntervalliPerFasciaEGiorno> iTs = new List<IntervalliPerFasciaEGiorno>();

        if (fascia != null)
        {
            foreach (IntervalloDateTime idt in Intervalli)
            {
                List<IntervalliPerFasciaEGiorno> masked = fascia.Maschera(idt, false);
                iTs.AddRange(masked);
            }
        }
        else
        {
            iTs = Intervalli.Select(i => new IntervalliPerFasciaEGiorno { Intervallo = i }).ToList();
        }

        return iTs;
    }

    /// <summary>
    /// Fills temp.End and returns the next cursor: one tick past the band's day end when the
    /// interval goes on beyond it, otherwise the interval end, which stops the caller's loop.
    /// </summary>
    private static DateTime CercaEnd(FasciaOraria fascia,IntervalloDateTime i, DateTime start, IntervalloDateTime temp)
    {
        if (fascia.DayEnd(start) < i.End)
        {
            temp.End = fascia.DayEnd(start);
            start = temp.End + TimeSpan.FromTicks(1);
        }
        else
        {
            temp.End = i.End;
            start = i.End;
        }

        return start;
    }

    private List<TimeSeriesEntry[]> GetIntervalliSerieFromCache(string parameter, List<FasciaOraria> fasce)
    {
        List<TimeSeriesEntry[]> ret = new List<TimeSeriesEntry[]>();

        Dictionary<string, List<TimeSerieCache>> entryCache = EntryCache;
        if (entryCache.ContainsKey(parameter))
        {
            List<TimeSerieCache> lTc = entryCache[parameter];
            TimeSerieCache tsc = null;
            foreach(TimeSerieCache t in lTc)
            {
                if (fasce == null && t.Fasce == null) tsc = t;

                if (t.Fasce?.Count == fasce?.Count)
                {
                    for (int f = 0; f < fasce.Count; f++)
                    {
                        if (t.Fasce[f]?.Name == fasce[f]?.Name)
                        {
                            tsc = t;
                            break;
                        }
                    }

                    if (tsc != null) break;
                }
            }
        }

        return ret;
    }

    /// <summary>
    /// Null bands are dropped before caching; a parameter's list is created on first use, and later
    /// calls append rather than replace.
    /// </summary>
    private void AddEntryCache(string parameter,List<FasciaOraria> fasce, List<IntervalloDateTime> intervalli, List<TimeSeriesEntry[]> tsd)
    {
        TimeSerieCache timeSerieCache = new TimeSerieCache
        {
            Fasce = fasce != null ? fasce.Where(f => f != null).ToList() : null,
            Intervalli = intervalli,
            Values = tsd
        };

        if (EntryCache.ContainsKey(parameter))
        {
            EntryCache[parameter].Add(timeSerieCache);
        }
        else
        {
            EntryCache.Add(parameter, new List<TimeSerieCache> { timeSerieCache });
        }
    }

    /// <summary>
    /// Filtra2 splits the loaded series by the given intervals; each part becomes one array whose
    /// entries pair Timestamps[i] with Values[i].
    /// </summary>
    private List<TimeSeriesEntry[]> FiltraSerie(TimeHistory loadedSerie, List<IntervalloDateTime> nuoviIntervalli, bool floor=false)
    {
        List<TimeSeriesEntry[]> lTse = new List<TimeSeriesEntry[]>();

        if (loadedSerie?.Count > 0)
        {
            foreach (TimeHistory sv in loadedSerie.Filtra2(nuoviIntervalli, floor))
            {
                TimeSeriesEntry[] tse = new TimeSeriesEntry[sv.Count];

                for (int i = 0; i < sv.Count; i++)
                {
                    tse[i] = new TimeSeriesEntry
                    {
                        Timestamp = sv.Timestamps[i],
                        Values = sv.Values[i]
                    };
                }

                lTse.Add(tse);
            }
        }
        return lTse;
    }

    /// <summary>
    /// Any property change of any interval recomputes start, end, count and total from all
    /// intervals without bands, replacing values computed earlier with bands.
    /// </summary>
    private void OnIntervalloChanged(object sender, PropertyChangedEventArgs e)
    {
        SetIstanteInizialeEFinale();
    }

    /// <summary>
    /// The scan stops at the first interval that starts after ts, so it relies on Intervalli being
    /// in time order, and it returns the stored instance. Example: with 08:00–09:00 and
    /// 10:00–11:00, ts 09:30 returns null.
    /// </summary>
    public IntervalloDateTime GetIntervallo(DateTime ts)
    {
        IntervalloDateTime ret = null;
        foreach (IntervalloDateTime ii in Intervalli)
        {
            if (ii.Start <= ts && ts <= ii.End)
            {
                ret = ii;
                break;
            }
            if (ts < ii.Start)
            {
                break;
            }
        }
        return ret;
    }

    /// <summary>
    /// These are public static fields, not constants, so they can be reassigned at runtime.
    /// </summary>
    public static string NAME_AUDIO = "Audio";
    public static string NAME_AUDIO_ENG = "Audio";
}

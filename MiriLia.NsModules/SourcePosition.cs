/*
 * Models one measurement position with four measurement groups in a fixed-size array, linked to a
 * BuildingPartition and optionally to a BuildingEquipment. Measurements are routed into the groups
 * by measure type, and decays are stored per measurement id and band in group 3. Reverberation
 * time and confirmed dynamics are written through to the equipment when one is attached. Status
 * changes are forwarded to the partition. Assigning the partition sets whether the source group is
 * hidden and decides which indexes survive InitIndexList.
 */
using System;
using System.Linq;
using MiriLia.NsUtility;
using Newtonsoft.Json;

namespace MiriLia.NsModules;

public class SourcePosition : IndexesContainerBase, IBuildingElementStringId
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Sizes the Misure array and bounds the loops over it; the Misure setter truncates longer
    /// arrays to this length.
    /// </summary>
    public const int NUM_GROUPS_MEASUREMENTS = 4;

    //idx TEMPdl5, 4 = num gruppi misure
    public const int IDX_TEMPDL5_SOURCE = 0;
    public const int IDX_TEMPDL5_RECEIVE = 1;
    public const int IDX_TEMPDL5_BACKGROUND = 2;
    public const int IDX_TEMPDL5_REVERBERATION = 3;


    private BuildingEquipment? _equipment;
    private BuildingPartition? _partition;

    /// <summary>
    /// Starts as four null slots. Only the (name, partition) constructor and the ones chained to it
    /// fill them, so instances from the parameterless constructor or CreateGlobalPosition keep null
    /// groups.
    /// </summary>
    private MisurePosizione[] _misure =
    [
        null,
        null,
        null,
        null
    ];

    private MiriLia.NsUtility.ModifyStatus _status;

    /// <summary>
    /// Backing store used only while no equipment is attached; the getter otherwise returns the
    /// equipment's dictionary.
    /// </summary>
    private System.Collections.Generic.Dictionary<double, double> _reverberationTime = new System.Collections.Generic.Dictionary<double, double>();

    [JsonIgnore] public System.Collections.Generic.Dictionary<double, double> ReverberationTimeDB { get; set; } = new System.Collections.Generic.Dictionary<double, double>();

    public System.Collections.Generic.Dictionary<double, double> ReverberationTime
    {
        get => _equipment?.ReverberationTime ?? _reverberationTime;
        set
        {
            // Stored locally and also pushed to the equipment, so both hold the same dictionary
            // reference.
            _reverberationTime = value;
            OnPropertyChanged(nameof(ReverberationTime));
            if (_equipment is not null)
            {
                _equipment.ReverberationTime = value;
            }
        }
    }

    [JsonIgnore] public double[] Lemittente { get; set; } = Array.Empty<double>();

    [JsonIgnore] public double[] Lricevente { get; set; } = Array.Empty<double>();

    [JsonIgnore] public double[] Lfondo { get; set; } = Array.Empty<double>();

    /// <summary>
    /// Values come out in the dictionary's enumeration order, not sorted by band.
    /// </summary>
    [JsonIgnore] public double[] Riverberi => ReverberationTime.Values.ToArray();

    [JsonIgnore]
    public System.Collections.Generic.List<MiriLia.NsModules.Db.DbSpectreValue> TMaxSource { get; set; } =
        new System.Collections.Generic.List<MiriLia.NsModules.Db.DbSpectreValue>();

    /// <summary>
    /// Unlike TMaxSource, this list is not marked JsonIgnore and stays null until assigned.
    /// </summary>
    public System.Collections.Generic.List<MiriLia.NsModules.Db.DbSpectreValue>? TMaxSourceLoaded { get; set; } = null;

    [JsonIgnore] public System.Collections.Generic.List<MiriLia.NsModules.Db.DbSpectreValue> TMaxImpulse { get; set; } = new System.Collections.Generic.List<MiriLia.NsModules.Db.DbSpectreValue>();

    public System.Collections.Generic.List<MiriLia.NsModules.Db.DbSpectreValue>? TMaxImpulseLoaded { get; set; } = null;

    private MiriLia.NsModules.Db.DecayType _decayType;

    private MiriLia.NsModules.Db.SettoriDecadimento _dinamicaConfermata;

    public MiriLia.NsModules.Db.SettoriDecadimento DinamicaConfermata
    {
        get => _dinamicaConfermata;
        set
        {
            _dinamicaConfermata = value;
            OnPropertyChanged(nameof(DinamicaConfermata));
            if (_equipment is not null)
            {
                _equipment.DinamicaConfermata = value;
            }
        }
    }


    public SourcePosition()
    {
    }


    /// <summary>
    /// Chains to the named constructor, so all four groups exist before group 3 is overwritten.
    /// Only the equipment's group 2 entries that are OctaveMeasureDoc are kept. _equipment is
    /// assigned last, so the two setters above do not write back to it. ReverberationTimeDB is a
    /// separate copy, which keeps the original values after ReverberationTime is edited.
    /// </summary>
    public SourcePosition(BuildingEquipment be)
        : this("PF", new BuildingPartition())
    {
        Misure[3].Misure = be.Misure[2].Misure
            .Select(md => md as MiriLia.NsModules.Db.OctaveMeasureDoc).Where(md => md is not null).ToList();
        DinamicaConfermata = be.DinamicaConfermata;
        ReverberationTime = be.ReverberationTime;
        ReverberationTimeDB = new System.Collections.Generic.Dictionary<double, double>(be.ReverberationTime);
        _equipment = be;
    }

    /// <summary>
    /// Shares rather than copies: the Misure array, the reverberation dictionary, the TMax lists
    /// and Indexes are the same objects as in pos. Partition and equipment are not carried over.
    /// </summary>
    public SourcePosition(SourcePosition pos)
    {
        this.Id = pos.Id;
        this.Misure = pos.Misure;
        this.Name = pos.Name;
        this.ReverberationTime = pos.ReverberationTime;
        this.TMaxImpulse = pos.TMaxImpulse;
        this.TMaxSource = pos.TMaxSource;
        this.DinamicaConfermata = pos.DinamicaConfermata;
        this.Indexes = pos.Indexes;
    }

    public SourcePosition(string name, BuildingPartition partition)
    {
        Name = name;
        // Partition is set before the groups are created, so the HideSource call it triggers finds
        // slot 0 null and hides nothing. The source group's visibility is only applied when
        // Partition is assigned again.
        Partition = partition;
        for (int i = 0; i < SourcePosition.NUM_GROUPS_MEASUREMENTS; i++)
        {
            Misure[i] = new MisurePosizione(i, this);
        }
    }

    [JsonIgnore]
    public string ProjectId
    {
        // Delegates to the partition; without a partition it reads as empty and writes are
        // dropped.
        get => Partition?.ProjectId ?? string.Empty;
        set
        {
            if (Partition is not null)
            {
                Partition.ProjectId = value;
            }
        }
    }

    public const string ID_TOTAL = "#TTTTTT#";

    public const string POSIZIONE_FITTIZIA_ID = "PF";

    /// <summary>
    /// True only for the instance built by CreateGlobalPosition or for any position given ID_TOTAL.
    /// </summary>
    public bool IsTotal => Id == ID_TOTAL;

    [JsonIgnore] public string Display => Name;


    [JsonIgnore]
    public BuildingPartition? Partition
    {
        get => this._partition;
        set
        {
            _partition = value;
            OnPropertyChanged("Partition");

            // Recomputes visibility from the new partition's noise type; a null partition passes
            // null, which unhides the source group.
            HideSource(_partition?.NoiseType);
            HideTraficSource(_partition?.NoiseType);
        }
    }

    public MisurePosizione?[] Misure
    {
        get => _misure;
        set
        {
            _misure = value;
            // Arrays shorter than four are kept as given.
            if (value.Length > NUM_GROUPS_MEASUREMENTS)
            {
                _misure = value.Take(NUM_GROUPS_MEASUREMENTS).ToArray();
            }
        }
    }

    /// <summary>
    /// Null slots are skipped here as well as hidden ones.
    /// </summary>
    [JsonIgnore] public MisurePosizione?[] MisureVisibili => Misure.Where(m => m is not null && !m.IsHidden).ToArray();

    [JsonIgnore]
    public override MiriLia.NsUtility.ModifyStatus Status
    {
        get => base.Status;
        set
        {
            // Forwarded so that a change here also marks the owning partition.
            base.Status = value;
            if (Partition is not null)
            {
                Partition.Status = value;
            }
        }
    }


    [JsonIgnore]
    public MiriLia.NsModules.Db.DecayType DecayType
    {
        get => _decayType;
        set
        {
            _decayType = value;
            OnPropertyChanged(nameof(DecayType));
        }
    }


    /// <summary>
    /// A null slot counts as incomplete. An empty array, possible through the setter, yields true.
    /// </summary>
    public bool IsComplete => Misure.All(m => m?.IsComplete ?? false);

    public override void InitIndexList(System.Collections.Generic.Dictionary<MiriLia.NsUtility.IndexEnum, string> descriptions, System.Collections.Generic.Dictionary<double, double> airborneRef, System.Collections.Generic.Dictionary<double, double> impactRef, System.Collections.Generic.IEnumerable<(MiriLia.NsUtility.IndexEnum, MiriLia.NsUtility.LimitForClass)> limits)
    {
        base.InitIndexList(descriptions, airborneRef, impactRef, limits);
        //rimuove indici non coerenti
        IndexesReview.RemoveAll(IsIncoherentIndex);
    }

    /// <summary>
    /// Overrides the base ToString method to return the name of the object.
    /// </summary>
    /// <returns>The name of the object.</returns>
    public override string ToString()
    {
        return Name;
    }


    public static SourcePosition CreateGlobalPosition(string name)
    {
        return new SourcePosition
        {
            Id = SourcePosition.ID_TOTAL, Name = name
        };
    }

    public void HideSource(MiriLia.NsUtility.NoiseType? type)
    {
        if (Misure.Length > 0)
        {
            if (Misure[IDX_TEMPDL5_SOURCE] != null)
            {
                // Only slot 0 is affected. Any type other than FAC, including null, makes it
                // visible again.
                Misure[IDX_TEMPDL5_SOURCE].IsHidden = (type == MiriLia.NsUtility.NoiseType.FAC);
            }
        }
    }

    public void HideTraficSource(MiriLia.NsUtility.NoiseType? type)
    {
    }

    ///<inheritdoc/>
    public string GetPath(string? type = null)
    {
        // A partition path "A\B" and Name "P1" give "A\B\P1"; with no partition the null
        // concatenates as empty and gives "\P1".
        return Partition?.GetPath(null) + "\\" + Display;
    }

    public void AddMeasure(MiriLia.NsModules.Db.OctaveMeasureDoc omd, MiriLia.NsUtility.MeasureType measureType)
    {
        log.Debug("Begin");
        try
        {
            // Source, Receive, Reverberation and ImpulseResponse map to slots 0 to 3. Other types
            // are ignored. Any exception, including one from a null slot, is logged and not
            // rethrown.
            switch (measureType)
            {
                case MiriLia.NsUtility.MeasureType.Source:
                    Misure[0].AddOctave(omd);
                    break;
                case MiriLia.NsUtility.MeasureType.Receive:
                    Misure[1].AddOctave(omd);
                    break;
                case MiriLia.NsUtility.MeasureType.Reverberation:
                    Misure[2].AddOctave(omd);
                    break;
                case MiriLia.NsUtility.MeasureType.ImpulseResponse:
                    Misure[3].AddOctave(omd);
                    break;
                default:
                    break;
            }
        }
        catch (System.Exception ex)
        {
            log.Error(ex);
        }

        log.Debug("End");
    }

    public System.Collections.Generic.IEnumerable<string> GetMeasures()
    {
        var lm = new System.Collections.Generic.List<string>();
        // Results are concatenated in slot order.
        foreach (var misurePosizione in Misure)
        {
            lm.AddRange(misurePosizione.GetMeasures());
        }

        return lm;
    }

    public MiriLia.NsModules.Db.OctaveMeasureDoc? GetMeasure(string id)
    {
        MiriLia.NsModules.Db.OctaveMeasureDoc? result = null;
        // Returns the first match in slot order, or null when no group holds the id.
        foreach (var m in Misure)
        {
            result = m.Misure.FirstOrDefault(mm => mm.Id == id);
            if (result is not null)
            {
                break;
            }
        }

        return result;
    }

    public void ClearMisure()
    {
        for (int ii = 0; ii < SourcePosition.NUM_GROUPS_MEASUREMENTS; ii++)
        {
            Misure[ii].ClearMisure();
        }
    }
    
    public BuildingPartition? GetPartition()
    {
        return Partition;
    }

    public SourcePosition GetPosition()
    {
        return this;
    }

    internal System.Collections.Generic.IEnumerable<double> GetBands()
    {
        // Takes the bands of the first measurement in the first non-empty group and returns that
        // list object itself, not a copy. Returns an empty list when every group is empty.
        var pm = Misure.FirstOrDefault(m => m.Misure.Count > 0);
        var l = new System.Collections.Generic.List<double>();
        if (pm is not null)
        {
            l = pm.Misure.First().bands;
        }

        return l;
    }

    internal IBuildingElement GetElementById(string id)
    {
        IBuildingElement ibe = null;
        for (int ii = 0; ii < SourcePosition.NUM_GROUPS_MEASUREMENTS; ii++)
        {
            // Returns the group whose MisureRef holds the id, not the measurement itself, or null.
            if (Misure[ii].MisureRef.FirstOrDefault(m => m.Id == id) != null)
            {
                ibe = Misure[ii];
                break;
            }
        }

        return ibe;
    }

    private bool _onSettingMisuraActive = false;

    public void SetMisuraActive(bool active, string misuraId, int index)
    {
        // Guards against re-entry. A call made while another is running, for example from code
        // reacting to the Active or Status change, returns without doing anything.
        if (!_onSettingMisuraActive)
        {
            _onSettingMisuraActive = true;

            // Status is only set to Modified when the Active flag actually changes.
            if (Misure is not null && Misure.Length > index)
            {
                var om = Misure[index].Misure.FirstOrDefault(m => m.Id == misuraId);

                if (om is not null && om.Active != active)
                {
                    om.Active = active;
                    Status = MiriLia.NsUtility.ModifyStatus.Modified;
                }
            }

            _onSettingMisuraActive = false;
        }
    }

    public void AggiornaT60(System.Collections.Generic.List<MiriLia.NsModules.Db.DbSpectreValue> dbSpectreValueSrc,
        System.Collections.Generic.List<MiriLia.NsModules.Db.DbSpectreValue> dbSpectreValueImp)
    {
        // Stores the given lists by reference.
        this.TMaxSource = dbSpectreValueSrc;
        this.TMaxImpulse = dbSpectreValueImp;
    }

    public bool EqualsToInstr(char instrName)
    {
        // 'A' gives 0 and 'C' gives 2. The whole Name is parsed, so "2" matches 'C'. A non-numeric
        // Name parses as 0 and therefore matches 'A'. This differs from GetOrdinalName, which
        // skips the first character.
        var ch = instrName - 65;
        int.TryParse(Name, out int namecode);
        return namecode == ch;
    }

    public System.Collections.Generic.IEnumerable<string> GetPartitionNames()
    {
        return new System.Collections.Generic.List<string>{Partition?.Name ?? string.Empty};
    }

    public string GetOrdinalName()
    {
        var occ = string.Empty;
        // The first character of Name is skipped and the rest parsed; "P2" gives 2 and the result
        // is "C". Non-numeric names give an empty string, and an empty Name throws.
        if (int.TryParse(Name[1..], out int idx))
        {
            occ = ((char)(65 + idx)).ToString();
        }

        return occ;
    }


    internal void AllineaMeasureRef()
    {
        foreach (var m in Misure)
        {
            // Delegates the alignment to each group in slot order.
            m.AllineaMeasureRef();
        }
    }

    public void SetDecadimento(MiriLia.NsModules.Db.SettoriDecadimento dinamica, int misuraIndex, bool impulse, double band, MiriLia.NsModules.Db.Decadimento dec)
    {
        // Decays always live in group 3, in the impulse or source dictionary, keyed by measurement
        // id and then band. misuraIndex is a position in MisureRef that is turned into an id. An
        // out-of-range index is ignored, and an existing entry for the band is replaced.
        var dicDecadimento = impulse ? Misure[IDX_TEMPDL5_REVERBERATION].DecadimentiImpulse : Misure[IDX_TEMPDL5_REVERBERATION].DecadimentiSource;
        if (Misure[IDX_TEMPDL5_REVERBERATION].MisureRef.Count > misuraIndex)
        {
            var id = Misure[IDX_TEMPDL5_REVERBERATION].MisureRef[misuraIndex].Id;
            if (!dicDecadimento.ContainsKey(id))
            {
                dicDecadimento.Add(id, new System.Collections.Generic.Dictionary<double, MiriLia.NsModules.Db.Decadimento>());
            }

            if (dicDecadimento[id].ContainsKey(band))
            {
                dicDecadimento[id].Remove(band);
            }

            dicDecadimento[id].Add(band, dec);
        }
    }

    public System.Collections.Generic.Dictionary<double, MiriLia.NsModules.Db.Decadimento>? GetDecadimenti(bool impulse, string misuraId)
    {
        // Returns null when no decays were stored for that measurement id.
        return impulse ? Misure[IDX_TEMPDL5_REVERBERATION].DecadimentiImpulse.GetValueOrDefault(misuraId)
            : Misure[IDX_TEMPDL5_REVERBERATION].DecadimentiSource.GetValueOrDefault(misuraId);
    }

    void IBuildingElement.OnPropertyChanged(string propname)
    {
        // Explicit interface member that forwards to the class's own OnPropertyChanged.
        OnPropertyChanged(propname);
    }

    private bool IsIncoherentIndex(IndexValues? i)
    {
        // A null entry has a null type, so it counts as coherent only when the partition is
        // missing or has no noise type.
        MiriLia.NsUtility.NoiseType? ntind = i is null ? null : i.Id.ToNoiseType();
        MiriLia.NsUtility.NoiseType? ntpart = Partition?.NoiseType;

        return ntind != ntpart;
    }
}

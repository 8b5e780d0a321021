/*
 * Apartment is the middle level of a building tree: it points up to its Building through Parent
 * and owns a list of Rooms. Most queries (values, measures, partition names, element lookup,
 * equipment norm check) ask each room and combine the answers. ProjectId has no storage here and
 * reads and writes the parent's value. The class object ClasseEdificio is not serialized while its
 * ClasseEdificioId is, so after loading InitClasseEdificio must resolve the object again before
 * InitIndexes can filter regulatory limits by that class.
 */
namespace MiriLia.NsModules;

using System.ComponentModel.DataAnnotations;
using System.Linq;
using MiriLia.NsUtility;
using Newtonsoft.Json;

public class Apartment : ViewModelBase, IBuildingElement
{
    public string Id { get; set; }=Guid.NewGuid().ToString();

    [Required]
    public string Name { get; set; }=string.Empty;

    public string Description { get; set; }=string.Empty;

    public List<Room> Rooms { get; set; }= [];

    public int Floors { get; set; }=1;

    public Apartment()
    {
    }

    #region properties
    public override string ToString()
    {
        // Uses the single Floor value, not Floors, so an apartment named "A" on floor 2 shows as
        // "A (2)"; Display and GetPath both depend on this text.
        return $"{Name} ({Floor})";
    }

    [JsonIgnore]
    public bool IsComplete
    {
        get
        {
            return true;
        }
    }

    [JsonIgnore]
    public Building? Parent { get; set; }

    [JsonIgnore]
    public string ProjectId 
    { 
        get
        {
            // With no parent the getter returns an empty string and the setter below silently
            // discards the value.
            return this.Parent?.ProjectId??string.Empty;
        }
        set
        {
            if(this.Parent!=null)
            {
                this.Parent.ProjectId=value;
            }
        }
    }

    private int _floor;
    public int Floor
    {
        get { return _floor; }
        set
        {
            _floor = value;
            OnPropertyChanged("Floor");
        }
    }

    private string _classeEdificioId=string.Empty;
    public string ClasseEdificioId
    {
        get { return _classeEdificioId; }
        set
        {
            _classeEdificioId = value;
            OnPropertyChanged("ClasseEdificioId");
        }
    }

    private ClasseTerritoriale? _classeEdificio=null;
    [JsonIgnore]
    public ClasseTerritoriale? ClasseEdificio
    {
        get { return _classeEdificio; }
        set
        {
            _classeEdificio = value;
            OnPropertyChanged("ClasseEdificio");
            // Setting the object also rewrites the persisted id, raising a second change
            // notification; a null class leaves an empty id.
            ClasseEdificioId = _classeEdificio?.Id??string.Empty;
        }
    }

    public int SubFloors { get; set; }
    [JsonIgnore]
    public string Display { get => ToString(); }

    [JsonIgnore]
    public string DisplayPartitions { get => "part: "+GetPartitionNames().Count(); }
    #endregion properties

    public string GetPath(string? type = null)
    {
        // Joins the parent's path and this Display with a backslash, e.g. "Tower\A (2)"; without a
        // parent the result starts with a bare backslash.
        return $"{Parent?.GetPath(null)}\\{this.Display}";
    }

    public bool HasValue(IndexEnum index)
    {
        BaseLogged.log.Debug("Begin");
        bool ok = false;
        try
        {
            // Stops at the first room that reports a value; no rooms, or an exception from a room,
            // leaves the result false.
            foreach (var r in Rooms)
            {
                ok = r.HasValue(index);
                if (ok)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            BaseLogged.log.Error(ex);
        }
        BaseLogged.log.Debug("End");
        return ok;
    }

    public IEnumerable<string> GetMeasures()
    {
        var l = new List<string>();
        foreach (var r in Rooms)
        {
            l.AddRange(r.GetMeasures());
        }

        return l;
    }

    public BuildingPartition? GetPartition()
    {
        return null;
    }

    public IEnumerable<string> GetPartitionNames()
    {
        var l = new List<string>();
        foreach (var r in Rooms)
        {
            l.AddRange(r.GetPartitionNames());
        }

        return l;
    }

    public SourcePosition? GetPosition()
    {
        return null;
    }

    public void InitIndexes(Dictionary<IndexEnum, string> descriptions, Dictionary<double, double> airborneRef, Dictionary<double, double> impactRef, NormativaBuilding? normativa)
    {
        BaseLogged.log.Debug("Begin");
        try
        {
            // Pairs each regulatory index key with each of its limits and keeps only limits for
            // this apartment's class; the query is deferred, so it runs again each time a consumer
            // enumerates it, and it is null when no regulation is given.
            var limits=normativa!=null?normativa.Indexes.SelectMany(i => i.Limits,(index,limit)=>new {Key=index.Key,limit}).Where(x=>x.limit.ClassId==this.ClasseEdificioId).Select(x=>(x.Key,x.limit)):null;
            foreach (var r in Rooms)
            {
                foreach (var p in r.Partitions)
                {
                    p.InitIndexList(descriptions, airborneRef, impactRef, limits);
                    foreach (var m in p.Posizioni)
                    {
                        // Each position of a partition receives the same inputs as the partition
                        // itself.
                        m.InitIndexList(descriptions, airborneRef, impactRef, limits);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception stops the walk, so rooms already visited keep their new index lists and
            // later ones are left untouched.
            BaseLogged.log.Error(ex);
        }
    }

    public void ClearIndexList()
    {
        BaseLogged.log.Debug("Begin");
        try
        {
            foreach (var r in Rooms)
            {
                foreach (var p in r.Partitions)
                {
                    // Only the partitions' review lists are cleared; positions keep the lists
                    // built by InitIndexes.
                    p.IndexesReview.Clear();
                }
            }
        }
        catch (Exception ex)
        {
            BaseLogged.log.Error(ex);
        }
    }

    public IBuildingElement? GetElementById(string id)
    {
        // Direct rooms are matched first; only then is each room searched in order, and the first
        // match found wins.
        IBuildingElement? l = Rooms.FirstOrDefault(r => r.Id == id);
        if (l == null)
        {
            foreach (var r in Rooms)
            {
                l = r.GetElementById(id);
                if (l != null)
                {
                    break;
                }
            }
        }

        return l;
    }

    public ClasseTerritoriale? InitClasseEdificio(IEnumerable<ClasseTerritoriale> classiDisponibili)
    {
        if (this.ClasseEdificioId != null)
        {
            // An id with no match, including the empty default, falls back to the first available
            // class, and assigning it through the property overwrites ClasseEdificioId with that
            // class's id; an empty list leaves null.
            this.ClasseEdificio = classiDisponibili.FirstOrDefault(c => c.Id == this.ClasseEdificioId);
            if (this.ClasseEdificio == null) // usa il primo che trova
            {
                this.ClasseEdificio = classiDisponibili.FirstOrDefault() ?? null;
            }
        }

        return this.ClasseEdificio;
    }

    public bool CanSelectEquipmentNorm()
    {
        // TrueForAll returns true for an apartment with no rooms.
        return this.Rooms.TrueForAll(r => r.CanSelectEquipmentNorm());
    }

    /// <summary>
    /// Routes the interface call to the class's own notification method so both paths raise the
    /// same event.
    /// </summary>
    void IBuildingElement.OnPropertyChanged(string propname)
    {
        OnPropertyChanged(propname);
    }
}

/*
 * Building is the root of the tree Building, Apartment, Room, partition, position and measure, and
 * holds the settings shared by that tree: regulation names, spectrum types and the frequency band.
 * Floor maps are kept twice: Map holds bitmaps that are not serialized, MapId holds the ids that
 * are, and LoadPlainMap rebuilds one from the other. Static helpers flatten a set of apartments
 * into name-sorted rooms, partitions or equipment, while instance methods walk every level to
 * collect ids, names and Dl5 measurements or to attach stored octave documents to positions.
 * GetDbBuilding produces a fresh tree for storage, and OnPropertyChanged does nothing, so a
 * Building raises no notifications.
 */
namespace MiriLia.NsModules;

using System.Collections.Generic;
using System.Linq;
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using NodaTime;

using SD = System.Drawing;

public class Building : IBuildingElementStringId
{
    /// <summary>
    /// Defaults for LowFrequencyBand and HighFrequencyBand when nothing else is set.
    /// </summary>
    public const double DEF_LOWFREQUENCYBAND=50;
    public const double DEF_HIGHFREQUENCYBAND=5000;
    public string Id { get; set; }=Guid.NewGuid().ToString();

    public List<Apartment> Apartments { get; set; }=[];

    [JsonIgnore]
    public Dictionary<int,SD.Bitmap> Map { get; set; }=[];

    public Dictionary<int,string> MapId { get; set; }=[];

    public string NormativaMisuraName{ get; set; }=string.Empty;
    public string NormativaEquipmentName{ get; set; }=string.Empty;
    public string NormativaValutazioneName{ get; set; }=string.Empty;
    public string RiferimentoNormativoName{ get; set; }=string.Empty;
    public SpectreType SpectreType{ get; set; }=SpectreType.Third;
    [JsonIgnore]
    public List<Dl5> Misurazioni{ get; set; }=[];

    public double LowFrequencyBand{ get; set; }=DEF_LOWFREQUENCYBAND;
    public double HighFrequencyBand{ get; set; }=DEF_HIGHFREQUENCYBAND;

    [JsonIgnore]
    public string ProjectId { get; set; }=string.Empty;

    public string Name { get; set; }

    [JsonIgnore]
    public bool IsComplete=>true;

    public string Description { get; set; }

    public int NumFloors { get; set; }

    public int NumSubFloors { get; set; }

    public SpectreType EquipmentSpectreType { get; set; }

    public bool EquipmentLowFrequency { get; set; }

    public bool EquipmentHighFrequency { get; set; }

    public void OnPropertyChanged(string propname)
    {
    }

    public static IEnumerable<Room> GetAllRoom(IEnumerable<Apartment> apartments, List<Room>? excluded = null)
    {
        var l = new BaseLogged();
        var rooms = new List<Room>();
        try
        {
            // Null or empty input gives an empty list rather than null.
            if (apartments != null && apartments.Count() > 0)
            {
                foreach (var a in apartments)
                {
                    // Null rooms are dropped and exclusion is matched by Id, not by reference,
                    // scanning the excluded list once per room.
                    rooms.AddRange(a.Rooms.Where(r => r != null && (excluded == null || excluded.FirstOrDefault(e => e.Id == r.Id) == null)));
                }
            }

            // Culture-aware name order; a null Name makes Sort throw, which is logged, and the
            // collected rooms are returned without a guaranteed order.
            rooms.Sort((r1, r2) => r1.Name.CompareTo(r2.Name));
        }
        catch (Exception ex)
        {
            l.Log.Error(ex);
        }

        return rooms;
    }

    public static IEnumerable<Room> GetAllSuitableRooms(IEnumerable<Apartment> apartments, Room suitable)
    {
        var l = new BaseLogged();
        var rooms = new List<Room>();

        try
        {
            if (apartments != null && apartments.Count() > 0)
            {
                foreach (var a in apartments)
                {
                    // Keeps every other room, from any apartment, on the same or an adjacent
                    // floor: for a room on floor 2, rooms on floors 1, 2 and 3 qualify, and the
                    // room itself is removed by Id.
                    rooms.AddRange(a.Rooms.Where(r => r != null && suitable.Id != r.Id && (r.Floor == suitable.Floor || r.Floor == suitable.Floor - 1 || r.Floor == suitable.Floor + 1)));
                }
            }

            rooms.Sort((r1, r2) => r1.Name.CompareTo(r2.Name));
        }
        catch (Exception ex)
        {
            l.Log.Error(ex);
        }

        return rooms;
    }

    public static IEnumerable<BuildingPartition> GetAllPartitions(IEnumerable<Apartment> apartments)
    {
        var l = new BaseLogged();
        var parts = new List<BuildingPartition>();

        try
        {
            // Goes through GetAllRoom, so partitions come grouped in room-name order; rooms whose
            // Partitions is null or empty add nothing.
            var rooms = Building.GetAllRoom(apartments);
            if (rooms != null && rooms.Count() > 0)
            {
                foreach (var r in rooms!)
                {
                    if (r.Partitions?.Count > 0)
                    {
                        parts.AddRange(r.Partitions);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            l.Log.Error(ex);
        }

        return parts;
    }

    public static IEnumerable<BuildingEquipment> GetAllEquipments(IEnumerable<Apartment> apartments)
    {
        var l = new BaseLogged();
        var parts = new List<BuildingEquipment>();

        try
        {
            // Same walk as GetAllPartitions, collecting each room's Impianti instead.
            var rooms = Building.GetAllRoom(apartments);
            if (rooms != null && rooms.Count() > 0)
            {
                foreach (var r in rooms!)
                {
                    if (r.Impianti?.Count > 0)
                    {
                        parts.AddRange(r.Impianti);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            l.Log.Error(ex);
        }

        return parts;
    }

    public IEnumerable<string> GetPartitionNames()
    {
        var l = new List<string>();

        foreach (var a in Apartments)
        {
            l.AddRange(a.GetPartitionNames());
        }

        return l;
    }

    public IBuildingElement? GetElementById(string id)
    {
        // Apartments are matched first, then each apartment is searched in turn down through its
        // rooms; the first match wins.
        IBuildingElement? l = Apartments.FirstOrDefault(a => a.Id == id);
        if (l == null)
        {
            foreach (var a in Apartments)
            {
                l = a.GetElementById(id);
                if (l != null)
                {
                    break;
                }
            }
        }

        return l;
    }

    public void LoadPlainMap(string projectId)
    {
        foreach (var k in MapId.Keys)
        {
            // A map whose bitmap loads replaces any old entry for its key; a failed load (null)
            // leaves the previous bitmap in place.
            var b = TimeSerie.LoadBitmap(MapId[k], projectId);
            if (b is not null)
            {
                if (Map.ContainsKey(k))
                {
                    Map.Remove(k);
                }

                Map.Add(k, b);
            }
        }
    }

    /// <summary>
    /// Copies the tree level by level: apartments, rooms and partitions are new objects and
    /// positions are copied with the SourcePosition constructor, but MapId, Map, partition Indexes,
    /// room Map and Impianti are assigned, not rebuilt, so the copy shares those objects with this
    /// building. The copied apartments have no Parent, so their ProjectId reads as empty, and
    /// Misurazioni and ProjectId are not copied.
    /// </summary>
    public Building GetDbBuilding()
    {
        var b = new Building
        {
            Id = Id,
            Name = Name,
            Description = Description,
            MapId = MapId,
            NumFloors = NumFloors,
            NumSubFloors = NumSubFloors,
            Map = Map,
            LowFrequencyBand = LowFrequencyBand,
            HighFrequencyBand = HighFrequencyBand,
            NormativaMisuraName = NormativaMisuraName,
            NormativaEquipmentName = NormativaEquipmentName,
            NormativaValutazioneName = NormativaValutazioneName,
            RiferimentoNormativoName = RiferimentoNormativoName,
            SpectreType=SpectreType,
            EquipmentSpectreType = EquipmentSpectreType,
            EquipmentLowFrequency = EquipmentLowFrequency,
            EquipmentHighFrequency = EquipmentHighFrequency,
        };
        foreach (var a in Apartments)
        {
            var t = new Apartment
            {
                Name = a.Name,
                Description = a.Description,
                Floor = a.Floor,
                Floors = a.Floors,
                Id = a.Id,
                SubFloors = a.SubFloors,
                ClasseEdificioId = a.ClasseEdificioId,
            };
            foreach (var ro in a.Rooms)
            {
                var r = new Room
                {
                    Area = ro.Area,
                    Description = ro.Description,
                    Floor = ro.Floor,
                    Id = ro.Id,
                    Map = ro.Map,
                    Name = ro.Name,
                    Position = ro.Position,
                    Volume = ro.Volume,
                };
                foreach (var p in ro.Partitions)
                {
                    var bp = new BuildingPartition()
                    {
                        Description = p.Description,
                        Id = p.Id,
                        Map = p.Map,
                        Name = p.Name,
                        R1 = p.R1,
                        R1Id = p.R1Id,
                        R2 = p.R2,
                        R2Id = p.R2Id,
                        Type = p.Type,
                        Area = p.Area,
                        Indexes = p.Indexes,
                        NoiseType=p.NoiseType,
                    };
                    foreach (var pos in p.Posizioni)
                    {
                        bp.Posizioni.Add(new SourcePosition(pos));
                    }

                    r.Partitions.Add(bp);
                }

                r.Impianti = ro.Impianti;
                t.Rooms.Add(r);
            }

            b.Apartments.Add(t);
        }

        return b;
    }

    /// <summary>
    /// Gathers the temporary measurements of every measure of every position in the building; a key
    /// already matching an id in the list is skipped, so each id appears once with its first
    /// occurrence kept.
    /// </summary>
    public List<Dl5> GetAllDl5()
    {
        var list = new List<Dl5>();
        foreach (var a in Apartments)
        {
            foreach (var ro in a.Rooms)
            {
                foreach (var p in ro.Partitions)
                {
                    foreach (var pos in p.Posizioni)
                    {
                        for (int i = 0; i < SourcePosition.NUM_GROUPS_MEASUREMENTS; i++)
                        {
                            foreach (var m in pos.Misure)
                            {
                                foreach (var k in m.TempMeasurements.Keys)
                                {
                                    var item = list.FirstOrDefault(d => d.id == k);
                                    if (item == null)
                                    {
                                        list.Add(m.TempMeasurements[k]);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Tries every document against every measure group of every position in the building.
    /// </summary>
    public void AssociaMisure(List<Db.Document> documents)
    {
        foreach (var a in Apartments)
        {
            foreach (var ro in a.Rooms)
            {
                foreach (var p in ro.Partitions)
                {
                    foreach (var pos in p.Posizioni)
                    {
                        for (int i = 0; i < SourcePosition.NUM_GROUPS_MEASUREMENTS; i++)
                        {
                            foreach (var d in documents)
                            {
                                AssociaMisurePerScopo(pos, i, d);
                            }
                        }
                    }
                }
            }
        }
    }

    private static void AssociaMisurePerScopo(SourcePosition pos, int scopo, Db.Document d)
    {
        // The group index selects one measure of the position; a null slot is skipped without
        // touching any document.
        var m = pos.Misure[scopo];
        if (m != null)
        {
            foreach (var s in d.octaveMeasures)
            {
                // Each stored document is loaded by id and added only when its CloudSessionId is a
                // key in this measure's temporary measurements; the octave and third-octave lists
                // go through the same path.
                var o = TimeSerie.GetDocMisura<Db.OctaveMeasureDoc>(s.Id);
                if (pos.Misure[scopo].TempMeasurements.ContainsKey(o.CloudSessionId))
                {
                    m.AddOctave(o);
                }
            }

            foreach (var s in d.thirdOctaveMeasures)
            {
                var o = TimeSerie.GetDocMisura<Db.OctaveMeasureDoc>(s.Id);
                if (pos.Misure[scopo].TempMeasurements.ContainsKey(o.CloudSessionId))
                {
                    m.AddOctave(o);
                }
            }
            // Realigns the measure after each document, so it runs once per document for each
            // group index.
            m.AllineaMisure2();
        }
    }

    [JsonIgnore]
    public string Display=>Name;

    /// <summary>
    /// The root of the path; Apartment.GetPath appends to it, e.g. "Tower\A (2)".
    /// </summary>
    public string GetPath(string? type = null)
    {
        return this.Name;
    }

    public IEnumerable<string> GetMeasures()
    {
        var l = new List<string>();
        foreach (var a in this.Apartments)
        {
            l.AddRange(a.GetMeasures());
        }

        return l;
    }

    public BuildingPartition? GetPartition()
    {
        return null;
    }

    public SourcePosition? GetPosition()
    {
        return null;
    }

    /// <summary>
    /// Partition ids in apartment and room order; duplicates are not removed.
    /// </summary>
    public List<string> GetPartitionsId()
    {
        var ids=new List<string>();
        foreach(var a in this.Apartments)
        {
            foreach(var r in a.Rooms)
            {
                ids.AddRange(r.Partitions.Select(p=>p.Id));
            }
        }
        return ids;
    }

    /// <summary>
    /// Delegates to every position in the tree; apartments, rooms and partitions have nothing to
    /// align themselves.
    /// </summary>
    public void AllineaMeasureRef()
    {
        foreach (var a in Apartments)
        {
            foreach (var ro in a.Rooms)
            {
                foreach (var p in ro.Partitions)
                {
                    foreach (var pos in p.Posizioni)
                    {
                        pos.AllineaMeasureRef();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Octave accepts only non-third documents and Third only third-octave ones, e.g. Third with
    /// omd.Third true gives true; any other spectrum type rejects every document.
    /// </summary>
    public bool IsCompatibleSpectreForEquipment(Db.OctaveMeasureDoc omd){
        if(this.EquipmentSpectreType==MiriLia.NsUtility.SpectreType.Octave){//1/1
            return !omd.Third;
        }
        
        if(this.EquipmentSpectreType==MiriLia.NsUtility.SpectreType.Third){//1/3
            return omd.Third;
        }
        return false;
    }

    /// <summary>
    /// Same rule as the equipment check, but driven by the building's SpectreType.
    /// </summary>
    public bool IsCompatibleSpectreForReverberation(Db.OctaveMeasureDoc omd){
        if(this.SpectreType==MiriLia.NsUtility.SpectreType.Octave){//1/1
            return !omd.Third;
        }
        
        if(this.SpectreType==MiriLia.NsUtility.SpectreType.Third){//1/3
            return omd.Third;
        }
        return false;
    }
}

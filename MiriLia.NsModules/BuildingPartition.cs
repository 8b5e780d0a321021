/*
 * A partition (wall, floor, facade) between two rooms: R1 the receiving room, R2 the source room
 * (the outdoor room for a facade). It holds the measuring positions and, as an indexes container,
 * the indexes measured on it and those to review against the limits.
 */
namespace MiriLia.NsModules;

using System.Drawing;
using System.Linq;
using MiriLia.NsUtility;
using Newtonsoft.Json;

public class BuildingPartition : IndexesContainerBase, IBuildingElementStringId
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public NoiseType NoiseType { get; set; }
    public double Area { get; set; }

    [JsonIgnore]
    public Bitmap? Map { get; set; }

    public string R1Id { get; set; } = string.Empty;
    public string R2Id { get; set; } = string.Empty;

    [JsonIgnore]
    public Room? R1 { get; set; }
    [JsonIgnore]
    public Room? R2 { get; set; }

    [JsonIgnore]
    public Room? Ricevente => R1;
    [JsonIgnore]
    public Room? Emittente => R2;

    public List<SourcePosition> Posizioni { get; set; } = [];

    /// <summary>Lives on the receiving room; without one, reads empty and writes are dropped.</summary>
    [JsonIgnore]
    public string ProjectId
    {
        get => R1?.ProjectId ?? string.Empty;
        set { if (R1 is not null) { R1.ProjectId = value; } }
    }

    [JsonIgnore]
    public bool IsComplete => Posizioni.Count > 0 && Posizioni.All(p => p.IsComplete);

    [JsonIgnore]
    public string Display => string.IsNullOrEmpty(Description) ? Name : Description;

    public string GetPath(string? type = null) => R1?.GetPath(null) + "\\" + Display;

    public IEnumerable<string> GetMeasures() => Posizioni.SelectMany(p => p.GetMeasures()).ToList();

    public BuildingPartition? GetPartition() => this;

    public IEnumerable<string> GetPartitionNames() => [Name];

    public SourcePosition? GetPosition() => Posizioni.FirstOrDefault();

    /// <summary>True when the partition or one of its positions has a measured value for the index.</summary>
    public bool HasValue(IndexEnum index) =>
        Indexes.GetValue(index).Length > 0 || Posizioni.Any(p => p.Indexes.GetValue(index).Length > 0);

    /// <summary>A position by Id, else a measure group of a position holding the measure id.</summary>
    public IBuildingElement? GetElementById(string id) =>
        (IBuildingElement?)Posizioni.FirstOrDefault(p => p.Id == id) ?? Posizioni.Select(p => p.GetElementById(id)).FirstOrDefault(e => e is not null);

    /// <summary>Bands of the first position holding measures.</summary>
    public IEnumerable<double> GetBands() => Posizioni.Select(p => p.GetBands()).FirstOrDefault(b => b.Any()) ?? [];

    public override string ToString() => Display;

    void IBuildingElement.OnPropertyChanged(string propname) => OnPropertyChanged(propname);
}

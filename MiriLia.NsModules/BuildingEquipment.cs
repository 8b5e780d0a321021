/*
 * A building plant (equipment) in a room: its measure groups (the third one holds the
 * reverberation measures a fictitious position is built from), reverberation times and confirmed
 * decay range.
 */
namespace MiriLia.NsModules;

using System.Linq;
using MiriLia.NsModules.Db;

public class BuildingEquipment : IndexesContainerBase
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;

    public MisurePosizione[] Misure { get; set; } = [new(), new(), new()];

    public Dictionary<double, double> ReverberationTime { get; set; } = [];

    public SettoriDecadimento DinamicaConfermata { get; set; }

    /// <summary>The equipment standard can be chosen only while no measure is attached to it.</summary>
    public bool CanSelectEquipmentNorm() => Misure.All(m => m is null || m.Misure.Count == 0);
}

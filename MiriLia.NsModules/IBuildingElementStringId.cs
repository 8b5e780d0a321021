using MiriLia.NsModules.Db;
using System.Collections.Generic;

namespace MiriLia.NsModules
{
    /// <summary>
    /// IBuildingElement is the shared contract for path, measures, partition and position lookups.
    /// This variant identifies the element by a string Id.
    /// </summary>
    public interface IBuildingElementStringId : IBuildingElement
    {
        string Id { get; set; }
    }
    public interface IBuildingElement
    {
        string Display { get; }
        string GetPath(string type = null);
        IEnumerable<string> GetMeasures();
        BuildingPartition GetPartition();
        IEnumerable<string> GetPartitionNames();
        SourcePosition GetPosition();
        string ProjectId { get; }
        bool IsComplete { get; }
        /// <summary>
        /// This member is public, so callers can raise a change notification by property name.
        /// </summary>
        void OnPropertyChanged(string propname);
    }
}

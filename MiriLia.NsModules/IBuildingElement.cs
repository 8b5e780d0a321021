/*
 * Contract for the elements a building is made of, such as measure points or rooms. Each exposes
 * its project, a completeness flag, display text and a path, and can report its measures,
 * partition, partition names and source position. The two derived interfaces differ only in
 * whether Id is a string or an int.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MiriLia.NsModules
{
    /// <summary>
    /// Interfaccia per i vari elementi utilizzati per la creazione di uno stabile che consiste di una view e di un modello fisico.
    /// Ad es.: i punti di misura, le stanze, ecc
    /// </summary>
    public interface IBuildingElement
    {
        string ProjectId { get; }
        bool IsComplete { get; }

        void OnPropertyChanged(string propname);
        string Display { get; }

        string GetPath(string type = null);

        IEnumerable<string> GetMeasures();

        BuildingPartition GetPartition();

        IEnumerable<string> GetPartitionNames();

        SourcePosition GetPosition();
    }

    public interface IBuildingElementStringId : IBuildingElement
    {
        string Id { get; set; }
    }

    public interface IBuildingElementIntId : IBuildingElement
    {
        int Id { get; set; }
    }
}

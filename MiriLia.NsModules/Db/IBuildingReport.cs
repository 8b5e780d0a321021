/*
 * Contract for a building report. It exposes display text, description and id, its bands, reviewed
 * index values, noise type and area. It also gives the read-only Ricevente and Emittente rooms and
 * the list of source positions.
 */
using System.Collections.Generic;
using MiriLia.NsUtility;
using Newtonsoft.Json;

namespace MiriLia.NsModules.Db
{
    public interface IBuildingReport
    {
        string Display { get; }
        string Description { get; set; }
        string Id { get; set; }
        IEnumerable<double> GetBands();

        List<IndexValues> IndexesReview { get; set; }
        NoiseType NoiseType { get; set; } 
        double Area { get; set; }
        Room Ricevente { get; }
        Room Emittente { get; }
        List<SourcePosition> Posizioni { get; set; }
    }
}

/*
 * Contract for a report between two rooms. It exposes Ricevente and Emittente as read-only, while
 * the area, noise type, positions, reviewed indexes and description can be set. GetBands supplies
 * the bands.
 */
using MiriLia.NsUtility;
using System.Collections.Generic;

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

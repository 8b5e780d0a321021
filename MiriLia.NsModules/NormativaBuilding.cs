/*
 * A building-acoustics standard: for each index it rules, the limits per building class.
 */
namespace MiriLia.NsModules;

using System.Collections.Generic;
using MiriLia.NsUtility;

public class NormativaBuilding
{
    public string Name { get; set; } = string.Empty;

    /// <summary>The ruled indexes, each with its limits per building class.</summary>
    public List<IndexLimits> Indexes { get; set; } = [];

    /// <summary>Key is the index; Limits holds one limit per building class (LimitForClass.ClassId).</summary>
    public class IndexLimits
    {
        public IndexEnum Key { get; set; }
        public List<LimitForClass> Limits { get; set; } = [];
    }
}

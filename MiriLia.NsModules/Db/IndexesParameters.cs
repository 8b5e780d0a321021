/*
 * Holds reference values for index calculations, each null when not set. It also holds two
 * difference thresholds that default to 10 and 6, and a minimum threshold that defaults to 0.
 */
using Raven.Client.Documents.Indexes;
using NodaTime;
using log4net;
using Raven.Client.Documents;
using System.ComponentModel.DataAnnotations;

namespace MiriLia.NsModules.Db
{
    public class IndexesParameters
    {
        public double? ReferenceFrequency { get; set; }
        public double? A0Lvalue { get; set; }
        public double? A0Dvalue { get; set; }
        public double? T0Dvalue { get; set; }
        public double SogliaDifferenza1 { get; set; } = 10;
        public double SogliaDifferenza2 { get; set; } = 6;
        public double SogliaDifferenzaMin { get; set; }
    }
}

/*
 * Stores one probability density value together with the range of doubles it applies to.
 */
using NodaTime;
using System;
using Raven.Client.Documents.Indexes;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Db
{
    public class DensitàProbabilitàResult
    {
        public Intervallo<double> Range { get; set; }
        public double Value { get; set; }
    }
}

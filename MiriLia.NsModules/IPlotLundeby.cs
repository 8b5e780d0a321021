/*
 * Contract for a plot that draws a time history, a noise level and a decay line, and that can
 * remove a drawn signal by its id.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using MathNet.Numerics.Statistics;
using MessagePack;
using Newtonsoft.Json;

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Security.Cryptography;
using System.Text.Json;

namespace MiriLia.NsModules;

public interface IPlotLundeby
{
    (int, Color?) TimeHistory(TimeHistory th, string id, string parameter, 
            double sampleFreq, UnitàDiMisura um, bool clear = true);
    void AddNoiseLevel(double level);
    /// <summary>
    /// Takes the noise level again as an argument, separately from the level passed to
    /// AddNoiseLevel.
    /// </summary>
    void DrawDecayLine(RettaDiDecadimento rd, (double, double) limits, double crossPoint, double noiseLevel);
    void ClearSignal(string id);
}

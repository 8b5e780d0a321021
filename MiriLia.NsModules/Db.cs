/*
 * Shared enums and string codes for measurement settings, plus the Vista class, which holds the
 * display state of a chart: cursors, labels, frequency and amplitude ranges, linked measures and
 * sources, and the time window shown. A Vista is identified by its Id for equality and hashing.
 * Clone builds a copy with new cursor and measure-reference objects. GetDbVista goes through Clone
 * and then trims the copy for storage, so the object being displayed is left as it is. A
 * time-series lookup contract is declared outside any namespace.
 */
using MiriLia.NsUtility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MiriLia.NsModules
{
    /// <summary>
    /// Minimi is the first member, so it is the value of any unset field of this type.
    /// </summary>
    public enum MetodoCalcoloTonale
    {
        Minimi,
        Iso1996_2017
    }


    /// <summary>
    /// Doubt is a third outcome, next to Pass and Fail.
    /// </summary>
    public enum PassFailEnum
    {
        Pass,
        Fail,
        Doubt
    }

    public static class Globals {
        public const string LEQS = "LEQS";
        public const string FAST = "LFMX";
        public const string SLOW = "LSP";
        public const string IMPULSE = "LIP";
        public const string PONDERATION_IMPULSE = "A";
        public const string INTEGRATION_LIN = "LIN";
        public const string INTEGRATION_FAST = "FAST";
        public const string INTEGRATION_SLOW = "SLOW";
        public const string INTEGRATION_IMPULSE_DODL = "IMP";
        public const string INTEGRATION_IMPULSE = "IMPULSE";
        public const string SPECTRE_TYPE_AVG = "AVG";
        public const string SPECTRE_TYPE_INST = "INST";
        /// <summary>
        /// The three *_FOR_LEVEL constants are aliases of other constants in this class, so editing
        /// LEQS, INTEGRATION_LIN or SPECTRE_TYPE_INST changes them too.
        /// </summary>
        public const string PARAMETER_FOR_LEVEL = LEQS;
        public const string INTEGRATION_FOR_LEVEL = INTEGRATION_LIN;
        public const string TYPE_FOR_LEVEL = SPECTRE_TYPE_INST;
        
        public const double MIN_PERIOD = 125;
        public const string NORMATIVA_EQUIPMENT_ENG = "16032";
        public const string NORMATIVA_EQUIPMENT_SURVEY = "10052";
        public const string CORRECTION_STANDARD = "STD";
        public const string CORRECTION_NORMALIZED = "NORM";
        public const string CORRECTION_NOCORRECTION = "NOCORR";

    }
}



namespace MiriLia.NsModules.Db
{
    public enum DecayType
    {
        None,Source, Impulse, Mixed
    }

    public class Vista : ICloneable, IAlphaNumericComparer
    {
        /// <summary>
        /// Cursors and MisureAssociate get new objects rebuilt from each item's values, and the
        /// range intervals are cloned. Labels and SorgentiAssociate get new lists that hold the
        /// same items. ScreenShots is the same list instance, so adding a bitmap to the copy adds
        /// it to the original as well. IntervalloVisualizzato is copied only when it is not null.
        /// </summary>
        public object Clone()
        {
            return new Vista()
            {
                Id = Id,
                AnalisysWindow = AnalisysWindow,
                Cursors = Cursors.Select(vc => new Cursor(vc.Id, vc.Type, vc.PositionXDT, vc.PositionY, vc.Name, false, false)).ToList(),
                Description = Description,
                Labels = Labels.ToList(),
                MisureAssociate = MisureAssociate.Select(m => new MeasureRef(m.Id, m.Name, m.CanSave, m.CloudMeasureId, m.IdParent)).ToList(),
                Name = Name,
                RangeAmplitude = (Intervallo<double>)RangeAmplitude.Clone(),
                RangeFrequency = (Intervallo<double>)RangeFrequency.Clone(),
                ScalaGrafica = ScalaGrafica,
                ScreenShots = ScreenShots,
                ShowSpettroMassimo = ShowSpettroMassimo,
                ShowSpettroMedioAri = ShowSpettroMedioAri,
                ShowSpettroMedioLog = ShowSpettroMedioLog,
                ShowSpettroMinimo = ShowSpettroMinimo,
                SizeX = SizeX,
                SorgentiAssociate = SorgentiAssociate.ToList(),
                SpectreVertical = SpectreVertical,
                UnitàDiMisura = UnitàDiMisura,
                IntervalloVisualizzato = IntervalloVisualizzato == null ? null : new IntervalloDateTime()
                {
                    Start = IntervalloVisualizzato.Start,
                    End = IntervalloVisualizzato.End,
                },
                
            };
        }
        
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool AnalisysWindow { get; set; }
        public TimeSpan SizeX { get; set; }
        public bool ShowSpettroMinimo { get; set; }
        public bool ShowSpettroMassimo { get; set; }
        public bool ShowSpettroMedioLog { get; set; }
        public bool ShowSpettroMedioAri { get; set; }
        public bool? SpectreVertical { get; set; }
        public UnitàDiMisura UnitàDiMisura { get; set; }
        /// <summary>
        /// Each read filters Cursors into a fresh list, or returns null if Cursors is null, so a
        /// list that is changed here does not change Cursors.
        /// </summary>
        [JsonIgnore]
        public List<Cursor> VerticalCursors { get => Cursors?.Where(c => c.Type == CursorType.Vertical).ToList(); }
        public List<Cursor> HorizontalCursors { get => Cursors?.Where(c => c.Type == CursorType.Horizontal).ToList(); }
        /// <summary>
        /// The collections start out empty, which Clone relies on, since it enumerates them without
        /// null checks.
        /// </summary>
        public List<string> SorgentiAssociate { get; set; } = new List<string>();
        public List<MeasureRef> MisureAssociate { get; set; } = new List<MeasureRef>();
        public IntervalloDateTime IntervalloVisualizzato { get; set; } = new IntervalloDateTime();
        public List<Cursor> Cursors { get; set; } = new List<Cursor>();
        public List<GraphicLabel> Labels { get; set; } = new List<GraphicLabel>();
        public Intervallo<double> RangeFrequency{ get; set; } = new Intervallo<double>();
        public Intervallo<double> RangeAmplitude { get; set; } = new Intervallo<double>();
        [JsonIgnore]
        public List<Bitmap> ScreenShots { get; set; } = new List<Bitmap>();
        public ScalaGrafica ScalaGrafica { get; set; } = ScalaGrafica.Lin;
        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// The hash comes from Id alone, with -1 for a null Id, so it stays consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return Id?.GetHashCode() ?? -1;
        }

        /// <summary>
        /// The result is true for the same reference, or for any Vista with an equal Id. Two Vistas
        /// whose Ids are both null also count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var res = base.Equals(obj);
            if (!res)
            {
                if (obj is Vista spectrumMeasure)
                {
                    res =  spectrumMeasure.Id == Id;
                }
            }
            return res;
        }

        /// <summary>
        /// Only the first two vertical cursors are used, and they are ordered so that Start is the
        /// earlier one. For example, cursors at 10:05 and 10:00 give Start 10:00 and End 10:05. The
        /// result is null when there are fewer than two vertical cursors or Cursors is null.
        /// </summary>
        public IntervalloDateTime IntervalloCursori()
        {
            IntervalloDateTime res = null;
            if (VerticalCursors?.Count > 1)
            {
                res = new IntervalloDateTime()
                {
                    Start = VerticalCursors[0].PositionXDT < VerticalCursors[1].PositionXDT ? VerticalCursors[0].PositionXDT : VerticalCursors[1].PositionXDT,
                    End = VerticalCursors[0].PositionXDT < VerticalCursors[1].PositionXDT ? VerticalCursors[1].PositionXDT : VerticalCursors[0].PositionXDT,
                };
            }
            return res;
        }

        /// <summary>
        /// The copy keeps only the measure references with CanSave set, and it empties PositionsY
        /// on its own cloned cursors.
        /// </summary>
        public Vista GetDbVista()
        {
            var res = (Vista)Clone();
            res.MisureAssociate = res.MisureAssociate.Where(ma => ma.CanSave).ToList();
            foreach (var cur in res.Cursors)
            {
                cur.PositionsY.Clear();
            }
            return res;
        }
    }
}

/// <summary>
/// This interface sits in the global namespace. The octave argument defaults to false when it is
/// left out.
/// </summary>
public interface ITimeSerieService
{
    TimeHistory GetTimeHistoryByDocId4(string docId, string nameSerie, double period, bool octave = false);
}

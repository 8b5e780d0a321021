/*
 * Describes one chart view: its associated sources and measures, displayed time interval, cursors,
 * labels, frequency and amplitude ranges, scale and unit. Clone builds a copy with new lists,
 * cursors, measure references and ranges. GetDbVista starts from that copy to make the version to
 * persist: it drops measures that cannot be saved and clears cursor Y positions. Hashing and
 * equality rest on Id alone. IntervalloCursori derives a time interval from the first two vertical
 * cursors.
 */
using MiriLia.NsUtility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

// DBAnalyze ignore

namespace MiriLia.NsModules.Db
{
    public class Vista : ICloneable, IAlphaNumericComparer
    {
        #region ICloneable Member

        public object Clone()
        {
            // Cursors and measure references are rebuilt through their constructors, Labels and
            // SorgentiAssociate are copied into new lists, and both ranges are cloned. Adding or
            // removing items on the copy therefore leaves the original's lists unchanged.
            // ScreenShots is the same list object in both. IntervalloVisualizzato is copied into a
            // new interval.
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
                ScalaGrafica = this.ScalaGrafica,
                ScreenShots = ScreenShots,
                ShowSpettroMassimo = ShowSpettroMassimo,
                ShowSpettroMedioAri = ShowSpettroMedioAri,
                ShowSpettroMedioLog = ShowSpettroMedioLog,
                ShowSpettroMinimo = ShowSpettroMinimo,
                SizeX = SizeX,
                SorgentiAssociate = SorgentiAssociate.ToList(),
                SpectreVertical = SpectreVertical,
                UnitàDiMisura = this.UnitàDiMisura,
                IntervalloVisualizzato = IntervalloVisualizzato == null ? null : new IntervalloDateTime()
                {
                    Start = IntervalloVisualizzato.Start,
                    End = IntervalloVisualizzato.End,
                }
            };
        }
        #endregion

        #region IVista Member

        /// <summary>
        /// Identificativo univoco del documento.
        /// </summary>
        public string Id { get; set; }

        #region Nome vista
        /// <summary>
        /// Nome univoco della vista.
        /// </summary>
        public string Name { get; set; } = null;
        #endregion

        public string Description { get; set; }

        public List<string> SorgentiAssociate { get; set; } = new List<string>();

        public List<MeasureRef> MisureAssociate { get; set; } = new List<MeasureRef>();

        public IntervalloDateTime IntervalloVisualizzato { get; set; } = new IntervalloDateTime();

        public bool AnalisysWindow { get; set; }

        public TimeSpan SizeX { get; set; }

        public List<Cursor> Cursors { get; set; } = new List<Cursor>();

        [JsonIgnore]
        public List<Cursor> VerticalCursors => Cursors?.Where(c => c.Type == CursorType.Vertical).ToList();

        /// <summary>
        /// Like VerticalCursors, this is computed fresh on each read from Cursors.
        /// </summary>
        public List<Cursor> HorizontalCursors => Cursors?.Where(c => c.Type == CursorType.Horizontal).ToList();

        public bool ShowSpettroMinimo { get; set; }
        public bool ShowSpettroMassimo { get; set; }
        public bool ShowSpettroMedioLog { get; set; }
        public bool ShowSpettroMedioAri { get; set; }

        public List<GraphicLabel> Labels { get; set; } = new List<GraphicLabel>();

        public Intervallo<double> RangeFrequency { get; set; } = new Intervallo<double>();

        public Intervallo<double> RangeAmplitude { get; set; } = new Intervallo<double>();

        [JsonIgnore]
        public List<Bitmap> ScreenShots { get; set; } = new List<Bitmap>();

        public ScalaGrafica ScalaGrafica { get; set; } = ScalaGrafica.Lin;

        public bool? SpectreVertical { get; set; } = null;

        public UnitàDiMisura UnitàDiMisura { get; set; } = UnitàDiMisura.dB;

        public override string ToString()
        {
            return Name;
        }

        public override int GetHashCode()
        {
            // The hash comes from Id only, consistent with Equals. Every view without an Id hashes
            // to -1.
            return Id?.GetHashCode() ?? -1;
        }


        public override bool Equals(object obj)
        {
            // Reference equality is checked first. Failing that, any Vista with the same Id counts
            // as equal, so two views that both have a null Id compare equal.
            bool retVal = base.Equals(obj);

            if (retVal == false)
            {
                if (obj is Vista other)
                    retVal = other.Id == Id;
            }

            return retVal;
        }

        public IntervalloDateTime IntervalloCursori()
        {
            IntervalloDateTime retVal = null;

            // Needs at least two vertical cursors, otherwise null is returned. Only the first two
            // count, and the earlier position becomes Start. For example, cursors at 10:05 and
            // 10:00 give Start 10:00 and End 10:05. Equal positions give Start equal to End.
            if (VerticalCursors?.Count > 1)
            {
                retVal = new IntervalloDateTime()
                {
                    Start = this.VerticalCursors[0].PositionXDT < this.VerticalCursors[1].PositionXDT ? this.VerticalCursors[0].PositionXDT : this.VerticalCursors[1].PositionXDT,
                    End = this.VerticalCursors[0].PositionXDT < this.VerticalCursors[1].PositionXDT ? this.VerticalCursors[1].PositionXDT : this.VerticalCursors[0].PositionXDT
                };
            }

            return retVal;
        }

        public Vista GetDbVista()
        {
            var viewToSave = (Vista)Clone();

            // The filtering works on a clone, so the live view keeps all its measures and cursor
            // data. Only references whose CanSave is true stay in the saved view.
            viewToSave.MisureAssociate = viewToSave.MisureAssociate.Where(ma => ma.CanSave).ToList();
            foreach(var c in viewToSave.Cursors)
            {
                // These are the cursor objects Clone constructed, not the live view's.
                c.PositionsY.Clear();
            }
            return viewToSave;
        }
        #endregion 


    }
}

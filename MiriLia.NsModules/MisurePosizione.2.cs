/*
 * Keeps the measurements taken at one building position for one measurement role, and derives the
 * role, its icon and its MeasureType from the numeric Id. Only the MisureRef references and the
 * decay dictionaries are serialized; the loaded OctaveMeasureDoc objects in Misure and their
 * label-sorted, UI-bound view Misure2 are excluded from JSON. After loading, InitMisure rebuilds
 * Misure from MisureRef using the fetched documents. AddOctave and RemoveMisura then keep Misure,
 * Misure2 and MisureRef in step, and AllineaMeasureRef copies each measure's Active flag back to
 * its reference so the flag is persisted.
 */
using MiriLia.NsLeqCalc;
using MiriLia.NsModules.Db;
using MiriLia.NsModules.Raven;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using Raven.Client.Documents.Session;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MiriLia.NsModules
{
    public class MisurePosizione : ViewModelBase, IBuildingElementIntId
    {
        private int _id;
        private bool _isHidden;
        private ObservableCollection<OctaveMeasureDoc> _misure2 = new();

        public int Id
        {
            get => _id;
            set
            {
                _id = value;
                // Ids 0 to 3 select the source, receiver, background or reverberation role, so Id
                // 1 gives the Receiving image and MeasureType.Receiver. Any other value gives an
                // empty Icon and MeasureType.Undefined.
                Icon = _id switch
                {
                    0 => "/MiriLia.ResourceDictionaries;component/Images/Emitting.png",
                    1 => "/MiriLia.ResourceDictionaries;component/Images/Receiving.png",
                    2 => "/MiriLia.ResourceDictionaries;component/Images/Background.png",
                    3 => "/MiriLia.ResourceDictionaries;component/Images/Reverberation.png",
                    _ => "",
                };
                MeasureType = _id switch
                {
                    0 => MeasureType.Source,
                    1 => MeasureType.Receiver,
                    2 => MeasureType.Background,
                    3 => MeasureType.Reverberation,
                    _ => MeasureType.Undefined,
                };
            }
        }

        [JsonIgnore]
        public bool IsHidden
        {
            get => _isHidden;
            set
            {
                _isHidden = value;
                OnPropertyChanged("IsHidden");
            }
        }

        /// <summary>
        /// Runtime list of measure documents, filled by InitMisure or AddOctave. It is not
        /// serialized, so it stays empty after deserialization until InitMisure runs.
        /// </summary>
        [JsonIgnore] public List<OctaveMeasureDoc> Misure { get; set; } = [];

        /// <summary>
        /// Serialized references to the measures by document id. Each one carries the Active flag
        /// that InitMisure restores into its measure.
        /// </summary>
        public List<MeasureRef> MisureRef { get; set; } = [];

        public Dictionary<string, Decadimento> DecadimentiPerMisura { get; set; } = [];

        [JsonIgnore] public Dictionary<string, Dl5> TempMeasurements { get; set; } = [];

        [JsonIgnore]
        public ObservableCollection<OctaveMeasureDoc> Misure2
        {
            get { return _misure2; }
            set
            {
                // Builds a new collection sorted by Label(true) instead of keeping the given
                // instance, then notifies bindings that the whole collection was replaced.
                _misure2 = new ObservableCollection<OctaveMeasureDoc>(value.OrderBy(m => m.Label(true)));
                OnPropertyChanged("Misure2");
            }
        }

        [JsonIgnore] public string Icon { get; set; } = string.Empty;

        [JsonIgnore] public MeasureType MeasureType { get; private set; }

        [JsonIgnore]
        public string Display
        {
            get => string.Empty;
        }

        public bool IsComplete
        {
            // A hidden position counts as complete even when it has no measures.
            get => Misure.Count > 0 || IsHidden;
        }

        /// <summary>
        /// Dictionary con chiave nomeGruppo e valore associati tutti
        /// I decadimenti del gruppo divisi per banda.
        /// </summary>
        public Dictionary<string, Dictionary<double, Decadimento>> DecadimentiSource { get; set; } = [];

        /// <summary>
        /// Dictionary con chiave nomeGruppo e valore associati tutti
        /// I decadimenti del gruppo divisi per banda.
        /// </summary>
        public Dictionary<string, Dictionary<double, Decadimento>> DecadimentiImpulse { get; set; } = [];

        [JsonIgnore] public SourcePosition Position { get; set; } = new();

        [JsonIgnore]
        public string ProjectId
        {
            get => Position.ProjectId ?? string.Empty;
            set => Position.ProjectId = value;
        }

        public MisurePosizione() { }

        public MisurePosizione(int id, SourcePosition pos)
        {
            Id = id;
            Position = pos;
            // A source position (id 0) starts hidden when its partition's noise is impulsive; a
            // missing partition leaves it visible.
            IsHidden = pos.Partition?.NoiseType == NoiseType.impulsive && id == 0;
        }

        public void AddOctave(OctaveMeasureDoc o)
        {
            // Duplicates are detected by the pair of cloud measure id and cloud session id, so
            // adding the same cloud measure twice is silently ignored.
            var m = Misure.FirstOrDefault(m => m.CloudMeasureId == o.CloudMeasureId && m.CloudSessionId == o.CloudSessionId);
            if (m == null)
            {
                MeasureAdd(o);
                // The reference records the incoming document's Id, which InitMisure matches
                // against on reload.
                MisureRef.Add(new(o.Id));
                AllineaMisure2();
            }
        }

        public void AllineaMisure2()
        {
            try
            {
                // Rebuilds the existing collection in place, so bindings to that same instance see
                // the change; assigning through the setter would replace it instead.
                Misure2.Clear();
                foreach (var o in Misure.OrderBy(m => m.Label(true)))
                {
                    Misure2.Add(o);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public void InitMisure(IEnumerable<(MeasureDoc?, Document?)> misure)
        {
            try
            {
                Misure.Clear();
                Misure2.Clear();
                foreach (var mref in MisureRef)
                {
                    // A reference with no matching loaded document yields a default tuple whose
                    // Item1 is null, and it is skipped. Documents that are not OctaveMeasureDoc
                    // are skipped too.
                    var tuple = misure.FirstOrDefault(m => m.Item1?.Id == mref.Id);
                    if(tuple.Item1 is OctaveMeasureDoc o)
                    {
                        // The Active flag stored in the reference overrides the one on the loaded
                        // document before the document is added.
                        o.Active = mref.Active;
                        MeasureAdd(o);
                    }
                }
                Misure2 = new(Misure.OrderBy(m => m.Label(true)));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public string GetPath(string? type = null)
        {
            return Position?.GetPath() ?? "";
        }

        public void AddMeasure(OctaveMeasureDoc? omd, MeasureType measureType)
        {
            BaseLogged.log.Debug("Begin");

            try
            {
                // Exceptions from AddOctave are logged here and not rethrown.
                AddOctave(omd!);
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
            }

            BaseLogged.log.Debug("End");
        }

        public IEnumerable<string> GetMeasures()
        {
            return Misure.Select(m => m.Id);
        }

        public void ClearMisure()
        {
            Misure.Clear();
            Misure2.Clear();
            MisureRef.Clear();
            TempMeasurements.Clear();
        }

        public BuildingPartition? GetPartition()
        {
            return Position?.Partition;
        }

        public SourcePosition GetPosition()
        {
            return Position;
        }

        internal IEnumerable<double> GetBands()
        {
            // Takes the bands of the first measure only, or an empty sequence when there are no
            // measures.
            return Misure.FirstOrDefault()?.bands ?? [];
        }

        internal MeasureRef GetElementById(string id)
        {
            // Returns null when no reference has the given id.
            return MisureRef.FirstOrDefault(mr => mr.Id == id);
        }

        public IEnumerable<string> GetPartitionNames()
        {
            return [Position?.Partition?.Name ?? string.Empty];
        }

        #region Private Methods
        private void MeasureAdd(OctaveMeasureDoc o)
        {
            // Misure stores a new OctaveMeasureDoc constructed from o rather than o itself. Later
            // removal therefore needs the instance held in Misure, which Misure2 also exposes.
            OctaveMeasureDoc omd = new(o);
            Misure.Add(omd);
        }
        #endregion

        public void RemoveMisura(OctaveMeasureDoc omd)
        {
            BaseLogged.log.Debug("Begin");
            try
            {
                if (omd != null)
                {
                    // Remove finds the item by the list's equality comparison, so the caller must
                    // pass an instance taken from Misure or Misure2. The matching reference is
                    // then dropped by Id.
                    Misure.Remove(omd);
                    AllineaMisure2();
                    MisureRef.RemoveAll(m => m.Id == omd.Id);
                }
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
            }
            BaseLogged.log.Debug("End");
        }

        internal void AllineaMeasureRef()
        {
            // Copies each measure's current Active flag to its reference so that the serialized
            // MisureRef reflects it. Measures with no reference are left alone.
            foreach (var m in Misure)
            {
                var m_ref = MisureRef.FirstOrDefault(mr=>mr.Id == m.Id);
                if (m_ref != null)
                {
                    m_ref.Active = m.Active;
                }
            }
        }

        /// <summary>
        /// Explicit interface implementation that forwards the notification to the ViewModelBase
        /// one.
        /// </summary>
        void IBuildingElement.OnPropertyChanged(string propname) => OnPropertyChanged(propname);
    }
}

/*
 * Holds the octave-band measurements for one measurement position and keeps three lists of them in
 * step. MisureRef is the serialized list of references with their active flags. Misure holds the
 * loaded documents, and Misure2 is an observable copy sorted by label for display. InitMisure
 * rebuilds Misure and Misure2 from the references once documents are available; AddOctave and
 * RemoveMisura change all three lists together, and AllineaMeasureRef copies active flags from
 * Misure back to the references. Setting Id picks the icon and measurement kind, and decay results
 * are kept in dictionaries keyed per measurement.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace MiriLia.NsModules
{
    public class MisurePosizione : ViewModelBase, IBuildingElementIntId, IBuildingElement
    {
        private int _id;

        /// <summary>
        /// Setting Id also derives Icon and MeasureType: 0 gives the source icon with Impulse, 1
        /// receiving, 2 background and 3 reverberation. Any other value gives an empty icon and
        /// Unknown. Both derived properties are excluded from JSON, so they are restored only
        /// through this setter.
        /// </summary>
        public int Id {
            get { return _id; }
            set {
                _id = value;
                Icon = _id switch {
                    SourcePosition.IDX_TEMPDL5_SOURCE => "/MiriLia.ResourceDictionaries;component/Images/Emitting.png",
                    SourcePosition.IDX_TEMPDL5_RECEIVE => "/MiriLia.ResourceDictionaries;component/Images/Receiving.png",
                    SourcePosition.IDX_TEMPDL5_BACKGROUND => "/MiriLia.ResourceDictionaries;component/Images/Background.png",
                    SourcePosition.IDX_TEMPDL5_REVERBERATION => "/MiriLia.ResourceDictionaries;component/Images/Reverberation.png",

                    _ => "",
                };
                MeasureType = _id switch {
                    SourcePosition.IDX_TEMPDL5_SOURCE => MeasureType.Impulse,
                    SourcePosition.IDX_TEMPDL5_RECEIVE => MeasureType.Receiving,
                    SourcePosition.IDX_TEMPDL5_BACKGROUND => MeasureType.Background,
                    SourcePosition.IDX_TEMPDL5_REVERBERATION => MeasureType.Reverberation,
                    _ => MeasureType.Unknown,
                };
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        [JsonIgnore]
        public string Icon { get; set; } = string.Empty;

        private bool _isHidden = false;

        [System.Text.Json.Serialization.JsonIgnore]
        [JsonIgnore]
        public bool IsHidden {
            get => _isHidden;
            set {
                _isHidden = value;
                OnPropertyChanged(nameof(IsHidden));
            }
        }

        private ObservableCollection<OctaveMeasureDoc> _misure2 = new();

        [System.Text.Json.Serialization.JsonIgnore]
        [JsonIgnore]
        public ObservableCollection<OctaveMeasureDoc> Misure2 {
            get => _misure2;
            set {
                // The setter sorts the incoming items by Label(true) into a new collection rather
                // than keeping the caller's collection, and a null value throws.
                _misure2 = new(value.OrderBy(m => m.Label(true)));
                OnPropertyChanged("Misure2");
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        [JsonIgnore]
        public List<OctaveMeasureDoc> Misure { get; set; } = new();

        /// <summary>
        /// This is the persisted list: each entry keeps a measurement id and its Active flag.
        /// </summary>
        public List<MeasureRef> MisureRef { get; set; } = new();

        public Dictionary<string, Decadimento> DecadimentiPerMisura { get; set; } = new();

        [System.Text.Json.Serialization.JsonIgnore]
        [JsonIgnore]
        public Dictionary<string, Dl5> TempMeasurements { get; set; } = new();

        [System.Text.Json.Serialization.JsonIgnore]
        [JsonIgnore]
        public MeasureType MeasureType { get; private set; }

        private SourcePosition _position = new();

        [System.Text.Json.Serialization.JsonIgnore]
        [JsonIgnore]
        public SourcePosition Position {
            get { return _position; }
            set { _position = value; }
        }

        public Dictionary<string, Dictionary<double, Decadimento>> DecadimentiSource { get; set; } = new();

        public Dictionary<string, Dictionary<double, Decadimento>> DecadimentiImpulse { get; set; } = new();

        [System.Text.Json.Serialization.JsonIgnore]
        [JsonIgnore]
        public string Display => string.Empty;

        /// <summary>
        /// A position counts as complete when it has at least one measurement or is hidden, as the
        /// source position of a pressure partition is.
        /// </summary>
        public bool IsComplete => Misure.Count > 0 || IsHidden;

        [System.Text.Json.Serialization.JsonIgnore]
        [JsonIgnore]
        public string ProjectId {
            get => Position.ProjectId ?? string.Empty;
            set => Position.ProjectId = value;
        }

        public MisurePosizione() { }

        public MisurePosizione(int id, SourcePosition pos)
        {
            Id = id;
            Position = pos;
            // Only the source position (id 0) can start hidden, and only when the partition's
            // noise type is Pressure; a null partition leaves it visible.
            IsHidden = pos.Partition?.NoiseType == NoiseType.Pressure && id == SourcePosition.IDX_TEMPDL5_SOURCE;
        }

        public void AddOctave(OctaveMeasureDoc o)
        {
            // Duplicates are found by the pair of cloud measure id and cloud session id, so adding
            // the same pair again changes nothing.
            if (Misure.FirstOrDefault(m => m.CloudMeasureId == o.CloudMeasureId && m.CloudSessionId == o.CloudSessionId) == null)
            {
                MeasureAdd(o);
                MisureRef.Add(new(o.Id));
                AllineaMisure2();
            }
        }

        public void AllineaMisure2()
        {
            try
            {
                Misure2.Clear();
                // Clearing and refilling keeps the same ObservableCollection instance, so bound
                // views receive item notifications; unlike the Misure2 setter, no property change
                // is raised.
                foreach (var misura in Misure.OrderBy(m => m.Label(true)))
                {
                    Misure2.Add(misura);
                }
            }
            catch (Exception ex) { Log.Error(ex); }
        }

        public void InitMisure(IEnumerable<(MeasureDoc, Document)> misure)
        {
            try
            {
                Misure.Clear();
                Misure2.Clear();

                foreach (MeasureRef mref in MisureRef)
                {
                    // When no document matches a reference, FirstOrDefault returns a default tuple
                    // whose Item1 is null, so the type test fails and that reference is skipped
                    // but stays in MisureRef.
                    var res = misure.FirstOrDefault(m => m.Item1.Id == mref.Id);
                    if (res.Item1 is OctaveMeasureDoc touse)
                    {
                        // The reference's Active flag is applied to the loaded document before it
                        // is added.
                        touse.Active = mref.Active;
                        MeasureAdd(touse);
                    }

                }

                // Going through the setter replaces the collection and raises a change
                // notification for Misure2.
                Misure2 = new(Misure.OrderBy(m => m.Label(true)));
            }
            catch (Exception ex) { Log.Error(ex); }
        }

        public string GetPath(string type = null)
        {
            return Position?.GetPath() ?? "";
        }

        public void AddMeasure(OctaveMeasureDoc omd, MeasureType measureType)
        {
            log.Debug("Begin");
            try
            {

                // Exceptions from the add are logged and not rethrown.
                AddOctave(omd);
            }
            catch (Exception ex) { log.Error(ex); }
            log.Debug("End");
        }

        public IEnumerable<string> GetMeasures() => Misure.Select(m => m.Id);

        public void ClearMisure()
        {
            Misure.Clear();
            Misure2.Clear();
            MisureRef.Clear();
            TempMeasurements.Clear();
        }

        public BuildingPartition GetPartition() => Position?.Partition;

        public SourcePosition GetPosition() => Position;

        /// <summary>
        /// The bands come from the first measurement, and an empty list is returned when there are
        /// none.
        /// </summary>
        internal IEnumerable<double> GetBands() => Misure.FirstOrDefault()?.bands ?? new();

        internal MeasureRef GetElementById(string id) => MisureRef.FirstOrDefault(mr => mr.Id == id);

        public IEnumerable<string> GetPartitionNames() => new List<string>() { Position?.Partition?.Name ?? string.Empty };

        private void MeasureAdd(OctaveMeasureDoc o)
        {
            // Misure stores a new instance built from o, not o itself.
            var omd = new OctaveMeasureDoc(o);
            Misure.Add(omd);
        }

        public void RemoveMisura(OctaveMeasureDoc omd)
        {
            log.Debug("Begin");
            try {
                if (omd != null) {
                    // Removal from Misure depends on how OctaveMeasureDoc compares for equality,
                    // while MisureRef entries are removed by matching Id.
                    _ = Misure.Remove(omd);
                    AllineaMisure2();
                    _ = MisureRef.RemoveAll(m => m.Id == omd.Id);
                }
            } catch (Exception ex) { log.Error(ex); }
            // IsComplete is notified even when omd is null or the removal threw.
            OnPropertyChanged(nameof(IsComplete));
            log.Debug("End");
        }

        internal void AllineaMeasureRef()
        {
            foreach (var m in Misure)
            {
                // References without a loaded measurement are not touched and keep their earlier
                // flag.
                var mRef = MisureRef.FirstOrDefault(mr => mr.Id == m.Id);
                if (mRef != null)
                {
                    mRef.Active = m.Active;
                }
            }
        }

        /// <summary>
        /// The explicit interface member forwards to the base notification, so callers holding
        /// IBuildingElement can raise property changes.
        /// </summary>
        void IBuildingElement.OnPropertyChanged(string propname)
        {
            OnPropertyChanged(propname);
        }

        private static log4net.ILog log => BaseLogged.log;
        private static log4net.ILog Log => BaseLogged.log;
    }
}

/*
 * Keeps the axis ranges of the level and reverberation charts as observable settings. Each range
 * setter raises a change notification when the whole interval is replaced, not when its Start or
 * End is edited. AxisSettingsReverberation keeps an absolute dB range and a relative one in step
 * through two converter methods guarded by flags. AxisSettings groups both sets of settings, and
 * its copy constructor duplicates every interval.
 */
using MiriLia.NsUtility;
using Newtonsoft.Json;

namespace MiriLia.NsModules.Model
{
    public class AxisSettingsLevels : ViewModelBase
    {
        private Intervallo<double> _ampiezzadB = new Intervallo<double>();
        private Intervallo<double> _ascissaFrequenza = new Intervallo<double>();

        public Intervallo<double> AmpiezzadB
        {
            get => _ampiezzadB;
            set
            {
                _ampiezzadB = value;
                OnPropertyChanged("AmpiezzadB");
            }
        }

        public Intervallo<double> AscissaFrequenza
        {
            get => _ascissaFrequenza;
            set
            {
                _ascissaFrequenza = value;
                OnPropertyChanged("AscissaFrequenza");
            }
        }
    }

    public class AxisSettingsReverberation : ViewModelBase
    {
        private Intervallo<double> _ascissaFrequenza = new Intervallo<double>();

        private Intervallo<double> _ascissaTempo = new Intervallo<double>();

        private Intervallo<double> _ampiezzaTempo = new Intervallo<double>();

        private Intervallo<double> _ampiezzadB = new Intervallo<double>();

        private Intervallo<double> _ampiezzadBRelativa = new Intervallo<double>();

        /// <summary>
        /// These flags are set only while a conversion runs. While either flag is true, both
        /// converters do nothing, so a change raised by one conversion cannot start the other.
        /// </summary>
        public bool _ondBChange = false;

        public bool _ondBRelativeChange = false;

        public Intervallo<double> AscissaFrequenza
        {
            get => _ascissaFrequenza;
            set
            {
                _ascissaFrequenza = value;
                OnPropertyChanged("AscissaFrequenza");
            }
        }

        public Intervallo<double> AscissaTempo
        {
            get => _ascissaTempo;
            set
            {
                _ascissaTempo = value;
                OnPropertyChanged("AscissaTempo");
            }
        }

        public Intervallo<double> AmpiezzaTempo
        {
            get => _ampiezzaTempo;
            set
            {
                _ampiezzaTempo = value;
                OnPropertyChanged("AmpiezzaTempo");
            }
        }

        public Intervallo<double> AmpiezzadB
        {
            get => _ampiezzadB;
            set
            {
                _ampiezzadB = value;
                OnPropertyChanged("AmpiezzadB");
            }
        }

        /// <summary>
        /// The relative range is not serialized; after loading it keeps its default until
        /// OnAmpiezzadbChanged fills it.
        /// </summary>
        [JsonIgnore]
        public Intervallo<double> AmpiezzadBRelativa
        {
            get => _ampiezzadBRelativa;
            set
            {
                _ampiezzadBRelativa = value;
                OnPropertyChanged("AmpiezzadBRelativa");
            }
        }

        /// <summary>
        /// Derives the relative range from an absolute one and the End of the extremes. For value
        /// 60..110 and estremi End 100, the relative End becomes 60 - 110 = -50 and the relative
        /// Start becomes 110 - 100 = 10.
        /// </summary>
        public void OnAmpiezzadbChanged(Intervallo<double> value, Intervallo<double> estremi)
        {
            if (!_ondBChange && !_ondBRelativeChange)
            {
                _ondBChange = true;
                // Start and End of the existing relative interval are written in place, so the
                // AmpiezzadBRelativa setter and its notification are not involved.
                AmpiezzadBRelativa.End = value.Start - value.End;
                AmpiezzadBRelativa.Start = value.End - estremi.End;
                _ondBChange = false;
            }
        }

        /// <summary>
        /// Inverse mapping: e.g. relative 10..-50 with estremi end 100 gives End 110, Start 60.
        /// </summary>
        public void OnAmpiezzadbRelativaChanged(Intervallo<double> value, Intervallo<double> estremi)
        {
            if (!_ondBRelativeChange && !_ondBChange)
            {
                _ondBRelativeChange= true;
                // Reverses OnAmpiezzadbChanged: End is recovered from the relative Start, and
                // Start adds the relative End on top of that.
                AmpiezzadB.End = value.Start + estremi.End;
                AmpiezzadB.Start = value.Start + value.End + estremi.End;
                _ondBRelativeChange = false;
            }
        }
    }

    public class AxisSettings : ViewModelBase
    {
        public AxisSettings()
        {

        }

        /// <summary>
        /// src, both of its setting sets and all their intervals must be non-null. Every interval
        /// is re-created, so edits on the copy leave src untouched.
        /// </summary>
        public AxisSettings(AxisSettings src)
        {
            LevelsSettings = new AxisSettingsLevels()
            {
                AmpiezzadB = new Intervallo<double>() { Start = src.LevelsSettings.AmpiezzadB.Start, End = src.LevelsSettings.AmpiezzadB.End },
                AscissaFrequenza = new Intervallo<double>() { Start = src.LevelsSettings.AscissaFrequenza.Start, End = src.LevelsSettings.AscissaFrequenza.End }
            };
            // The conversion flags are not copied and start as false.
            ReverberationSettings = new AxisSettingsReverberation()
            {
                AmpiezzadB = new Intervallo<double>() { Start = src.ReverberationSettings.AmpiezzadB.Start, End = src.ReverberationSettings.AmpiezzadB.End },
                AmpiezzadBRelativa = new Intervallo<double>() { Start = src.ReverberationSettings.AmpiezzadBRelativa.Start, End = src.ReverberationSettings.AmpiezzadBRelativa.End },
                AmpiezzaTempo = new Intervallo<double>() { Start = src.ReverberationSettings.AmpiezzaTempo.Start, End = src.ReverberationSettings.AmpiezzaTempo.End },
                AscissaFrequenza = new Intervallo<double>() { Start = src.ReverberationSettings.AscissaFrequenza.Start, End = src.ReverberationSettings.AscissaFrequenza.End },
                AscissaTempo = new Intervallo<double>() { Start = src.ReverberationSettings.AscissaTempo.Start, End = src.ReverberationSettings.AscissaTempo.End }
            };
        }

        public AxisSettingsLevels LevelsSettings { get; set; } = new AxisSettingsLevels();
        public AxisSettingsReverberation ReverberationSettings { get; set; } = new AxisSettingsReverberation();
    }
}

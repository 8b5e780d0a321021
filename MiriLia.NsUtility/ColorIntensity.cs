/*
 * Pairs a numeric range with a colour, raising a change notification through OnPropertyChanged
 * whenever Range or Color is set.
 */
using System.Drawing;

namespace MiriLia.NsUtility
{
    public class ColorIntensity : ViewModelBase
    {
        private Intervallo<double> _range = new Intervallo<double>();
        private Color _color = Color.Black;

        public Intervallo<double> Range
        {
            get { return _range; }
            set
            {
                _range = value;
                this.OnPropertyChanged("Range");
            }
        }

        public double Larghezza
        {
            // Width of the range, End minus Start; a null Range gives 0, and 10 to 25 gives 15.
            get { return Range?.End - Range?.Start ?? 0; }
        }
        public Color Color
        {
            get { return _color; }
            set
            {
                _color = value;
                this.OnPropertyChanged("Color");
            }
        }
    }
}

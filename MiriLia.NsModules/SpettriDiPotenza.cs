/*
 * Plain data holders: a parameter set and the overall weighted values CalcolaGlobali fills, with
 * helpers that list only the enabled values and their labels in one fixed order.
 */
using MiriLia.NsUtility;

namespace MiriLia.NsModules
{
    public class LpParameters
    {
        public double Alfa_f { get; set; }
        public double Lu { get; set; }
        public double Tf { get; set; }
        public double bf { get; set; }
    }

    public class GlobaliPonderati
    {
        public const string NAME_A = "A";
        public const string NAME_C = "C";
        public const string NAME_Z = "Z";
        public const string NAME_USER = "User";

        public GlobaliPonderati(Dictionary<string, bool> abilitati, bool isPieno)
        {
            Abilitati = abilitati;
            FullView = isPieno;
        }

        public Dictionary<string, bool> Abilitati { get; set; }

        public double A { get; set; }
        public double C { get; set; }
        public double Z { get; set; }
        public double User { get; set; }
        /// <summary>
        /// Maximum of all four values, whether enabled or not.
        /// </summary>
        public double Max { get { return Math.Max(Math.Max(Math.Max(A, C), Z), User); } }
        public int NumAbilitati { get { return Abilitati.Where(pair => pair.Value).Count(); } }
        public bool FullView { get; set; }

        /// <summary>
        /// Enabled values in the order A, C, Z, User, one slot each; Abilitati must hold all four
        /// keys. With only A and Z enabled the result is [A, Z].
        /// </summary>
        public double[] ToArray()
        {
            var arr = new double[NumAbilitati];
            int idx = 0;
            if (Abilitati[NAME_A])
                arr[idx++] = A;
            if (Abilitati[NAME_C])
                arr[idx++] = C;
            if (Abilitati[NAME_Z])
                arr[idx++] = Z;
            if (Abilitati[NAME_USER])
                arr[idx] = User;

            return arr;
        }

        /// <summary>
        /// Labels in the same order as ToArray, so index i of one matches index i of the other; a
        /// null Abilitati gives all four labels.
        /// </summary>
        public string[] ToLabelArray()
        {
            var arr = Abilitati == null ? new[] { NAME_A, NAME_C, NAME_Z, NAME_USER } : new string[NumAbilitati];

            if (Abilitati != null)
            {
                int idx = 0;
                if (Abilitati[NAME_A])
                    arr[idx++] = NAME_A;
                if (Abilitati[NAME_C])
                    arr[idx++] = NAME_C;
                if (Abilitati[NAME_Z])
                    arr[idx++] = NAME_Z;
                if (Abilitati[NAME_USER])
                    arr[idx] = NAME_USER;
            }

            return arr;
        }

        /// <summary>
        /// Each call rebuilds the whole array.
        /// </summary>
        public string LabelFromIndex(int index) { return ToLabelArray()[index]; }
        public double ValueFromIndex(int index) { return ToArray()[index]; }

        public void RefreshUser()
        {
        }
    }

}

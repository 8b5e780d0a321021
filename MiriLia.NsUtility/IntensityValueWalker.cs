/*
 * Produces two-digit hex intensities for generated colours. IntensityGenerator returns FF for
 * index 0, moves its walker at each later multiple of 7 and repeats the current value in between.
 * IntensityValueWalker moves through a tree of IntensityValue nodes level by level, from left to
 * right.
 */
namespace MiriLia.NsUtility
{
    public class IntensityGenerator
    {
        private IntensityValueWalker walker = null;
        private int current = 0;
        public string NextIntensity(int index)
        {
            string result;
            if (index == 0)
            {
                current = 255;
            }
            else if (index % 7 == 0)
            {
                // Aumento l'intensità di colore (se ci sono)
                if (walker == null)
                {
                    // The first multiple of 7 builds the walker and uses its root value unmoved;
                    // later multiples step to the next node.
                    walker = new IntensityValueWalker();
                }
                else
                {
                    walker.MoveNext();
                }
                current = walker.Current.Value;
            }
            // Uppercase hex, padded to two digits, so 10 gives 0A.
            result = current.ToString("X");
            if (result.Length == 1)
                result = "0" + result;
            return result;
        }
    }

    public class IntensityValueWalker
    {
        public IntensityValueWalker()
        {
            Current = new IntensityValue(null, 128, 1);
        }

        public IntensityValue Current { get; set; }

        /// <summary>
        /// From a ChildA it moves to its sibling. From a ChildB it climbs past each ChildB
        /// ancestor, crosses to the next subtree's ChildB and descends through ChildA as many
        /// levels as it climbed, going one level deeper once it reaches the root.
        /// </summary>
        public void MoveNext()
        {
            int max = 0;
            if (Current.Parent == null)
            {
                Current = Current.ChildA;
            }
            else if (Current.Parent.ChildA == Current)
            {
                Current = Current.Parent.ChildB;
            }
            else
            {
                max = 1;
                Current = Current.Parent;
                while (Current.Parent != null && Current.Parent.ChildB == Current)
                {
                    Current = Current.Parent;
                    max++;
                }
                if (Current.Parent == null)
                {
                    max++;
                }
                else
                {
                    Current = Current.Parent.ChildB;
                }
                for (int i = 0; i < max; i++)
                {
                    Current = Current.ChildA;
                }
            }
        }
    }
}

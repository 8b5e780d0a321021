using System;

namespace MiriLia.NsUtility
{
    /// <summary>
    /// Walks every index of a multi-dimensional array, the last dimension fastest, starting at
    /// each dimension's lower bound.
    /// </summary>
    internal class ArrayTraverse
    {
        private readonly int[] _lower;
        private readonly int[] _upper;

        public ArrayTraverse(Array array)
        {
            _lower = new int[array.Rank];
            _upper = new int[array.Rank];
            for (int i = 0; i < array.Rank; i++)
            {
                _lower[i] = array.GetLowerBound(i);
                _upper[i] = array.GetUpperBound(i);
            }
            Position = (int[])_lower.Clone();
        }

        public int[] Position { get; }

        /// <summary>Moves to the next index; false once every index has been visited.</summary>
        public bool Step()
        {
            for (int i = Position.Length - 1; i >= 0; i--)
            {
                if (Position[i] < _upper[i])
                {
                    Position[i]++;
                    return true;
                }
                Position[i] = _lower[i];
            }
            return false;
        }
    }
}

/*
 * Provides three array helpers. ForEach hands every index position of an array of any rank to a
 * callback, stepping with ArrayTraverse. QuickSort sorts in place over an inclusive index range,
 * using a partition that pivots on the last element. binarySearch searches a sorted double array
 * recursively and returns the probe where the search ends when the value is absent.
 */
using System;

namespace MiriLia.NsUtility
{
    public static class ArrayExtensions
    {
        public static void ForEach(this Array array, Action<Array, int[]> action)
        {
            // An empty array returns here, so the action never runs and no traverser is built.
            if (array.LongLength == 0)
            { 
                return;
            }
            ArrayTraverse walker = new ArrayTraverse(array);
            // The first position is handed to the action before Step is ever called, and each call
            // receives the array together with the current index vector.
            do action(array, walker.Position);
            while (walker.Step());
        }

        #region Necessario per l'estensione di Arrow
        /// <summary>
        /// Moves every element not greater than the pivot (the last one) to the front and puts the
        /// pivot right after them; e.g. [3,1,2] becomes [1,2,3] and 1 is returned.
        /// </summary>
        private static int Partition<T>(T[] arr, int start, int end) where T : IComparable
        {

            T temp;
            T pivot = arr[end];
            int i = (start - 1);

            for (int j = start; j <= end - 1; j++)
            {

                if (arr[j].CompareTo(pivot) <= 0)
                {
                    i++;
                    temp = arr[i];
                    arr[i] = arr[j];
                    arr[j] = temp;
                }
            }
            temp = arr[i + 1];
            arr[i + 1] = arr[end];
            arr[end] = temp;
            return i + 1;
        }

        /// <summary>
        /// Bounds are inclusive, so a whole array is sorted with 0 and Length-1; ranges of one or
        /// zero elements stop the recursion.
        /// </summary>
        public static void QuickSort<T>(T[] arr, int start, int end)
            where T : IComparable
        {

            if (start < end)
            {

                int pIndex = Partition(arr, start, end);

                QuickSort(arr, start, pIndex - 1);
                QuickSort(arr, pIndex + 1, end);
            }
        }
        #endregion

        #region Necessario per l'estensione Round
        /// <summary>
        /// Expects ascending order; e.g. [1,3,5,7] searching 4 ends at index 2 (the value 5), and
        /// searching 8 ends at index 3.
        /// </summary>
        public static int binarySearch(double[] arr, int indexSx, int indexDx, double search)
        {

            int result = indexSx;
            if (arr[indexSx] <= arr[indexDx])
            {
                int m = indexSx + (indexDx - indexSx) / 2;

                if (arr[m] == search)
                {
                    result = m;
                }
                else
                {
                    if (arr[m] > search)
                    {
                        if (m - 1 >= 0)
                        {
                            result = binarySearch(arr, indexSx, m - 1, search);
                        }
                        else
                        {
                            result = m;
                        }
                    }
                    else
                    {
                        if (m + 1 < arr.Length)
                        {
                            result = binarySearch(arr, m + 1, indexDx, search);
                        }
                        else
                        {
                            result = m;
                        }
                    }
                }
            }
            return result;
        }
        #endregion
    }

}

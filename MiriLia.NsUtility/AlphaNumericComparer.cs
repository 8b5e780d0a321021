using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiriLia.NsUtility
{
    public class AlphaNumericComparer : IComparer<IAlphaNumericComparer>
    {
        public int Compare(IAlphaNumericComparer? x, IAlphaNumericComparer? y)
        {
            if (x == null || y == null)
            {
                // A null on either side compares equal to everything, so nulls get no fixed place
                // in a sort.
                return 0;
            }
            // split the string into an array of either alphabetic or numeric groups
            var xs = Regex.Matches(x.Name, @"\D+|\d+").Cast<Match>().Select(m => m.Value).ToArray();
            var ys = Regex.Matches(y.Name, @"\D+|\d+").Cast<Match>().Select(m => m.Value).ToArray();
            // check each of the pairs of tokens from left to right. we know we'll
            // have both sides of the pair because we only walk the shorter length
            for (var i = 0; i < Math.Min(xs.Length, ys.Length); i++)
            {
                // if the tokens are both numeric, we have to convert them to
                // numerics before we compare
                if (int.TryParse(xs[i], out int xi) & int.TryParse(ys[i], out int yi))
                {
                    // Numeric runs compare by value, so "item9" sorts before "item10"; a run too
                    // long for int fails to parse and is compared as text.
                    var result = xi.CompareTo(yi);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    var result = string.Compare(xs[i], ys[i], StringComparison.Ordinal);
                    if (result != 0)
                    {
                        return result;
                    }
                }
            }
            // When all shared tokens match, fewer tokens sorts first, e.g. "a1" before "a1b".
            return xs.Length.CompareTo(ys.Length);
        }
    }
}

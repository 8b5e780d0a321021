/*
 * Maps an index to one of seven six-digit hex patterns whose {0} slots all take the same intensity
 * in red, green or blue: single channels first, then pairs, then all three.
 */
using System;

namespace MiriLia.NsUtility
{
    public class PatternGenerator
    {
        public static string NextPattern(int index)
        {
            string pattern;
            // A negative index gives a negative remainder and reaches the exception.
            switch (index % 7)
            {
                case 0:
                    pattern = "{0}0000";
                    break;
                case 1:
                    pattern = "00{0}00";
                    break;
                case 2:
                    pattern = "0000{0}";
                    break;
                case 3:
                    pattern = "{0}{0}00";
                    break;
                case 4:
                    pattern = "{0}00{0}";
                    break;
                case 5:
                    pattern = "00{0}{0}";
                    break;
                case 6:
                    pattern = "{0}{0}{0}";
                    break;
                default:
                    throw new Exception("Math error");
            }
            return pattern;
        }
    }
}

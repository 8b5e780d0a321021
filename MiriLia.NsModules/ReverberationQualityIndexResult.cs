/*
 * Carries the value computed for one reverberation quality index, the index it belongs to and
 * whether the value is valid.
 */
using MiriLia.NsUtility;
using System;

namespace MiriLia.NsModules
{
    public class ReverberationQualityIndexResult
    {
        public ReverberationQualityIndexResult(double value, bool isValid, ReverberationQualityIndexEnum index)
        {
            Value = value;
            IsValid = isValid;
            Index = index;
        }

        public double Value { get; set; }
        public bool IsValid { get; set; }
        public ReverberationQualityIndexEnum Index { get; set; } 
    }
}

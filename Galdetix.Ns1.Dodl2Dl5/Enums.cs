/*
 * Declares the measurement groups and the parameter code lists for the SLM, profile and report
 * blocks. Values count up from zero by position, and none = -1 sits outside that range, so
 * inserting or reordering a member shifts every later code. The same name has different codes in
 * different lists: Leq is 3 in ParametersSlm but 1 in ParametersProfile and ParametersReport.
 * Never convert one list into another by numeric value.
 */
namespace Galdetix.Ns1.Dodl2Dl5
{
    /// <summary>
    /// Slm = 0 through FFT = 3. SetupSingle.SetParte2 acts on Slm and leaves the other three
    /// unchanged.
    /// </summary>
    public enum GruppoSingle
    {
        Slm = 0,
        Profile,
        Spectral,
        FFT
    }

    /// <summary>
    /// Runs from Lpk = 0 to UR = 41. SetupSingle stores these codes as single bytes.
    /// </summary>
    public enum ParametersSlm
    {
        none = -1,
        Lpk = 0,
        Lpkmx,
        LeqS,
        Leq,
        LFp,
        LSp,
        LIp,
        LFmx,
        LSmx,
        LImx,
        LFmn,
        LSmn,
        LImn,
        LOeqS,
        LOeq,
        LOFp,
        LOSp,
        LOFmx,
        LOSmx,
        LOFmn,
        LOSmn,
        LTOeqS,
        LTOeq,
        LTOFp,
        LTOSp,
        LTOFmx,
        LTOSmx,
        LTOFmn,
        LTOSmn,
        Mean,
        SDev,
        LeqI,
        LE,
        Lep_d,
        Dose,
        Dose_d,
        L1,
        L2,
        L3,
        L4,
        OL,
        UR
    }

    public enum ParametersProfile
    {
        none = -1,
        Lpkmx = 0,
        Leq,
        LFmx,
        LSmx,
        LImx,
        LFmn,
        LSmn,
        LImn,
        LOeq,
        LOFmx,
        LOSmx,
        LOFmn,
        LOSmn,
        LTOeq,
        LTOFmx,
        LTOSmx,
        LTOFmn,
        LTOSmn,
        Lav4,
        Lav5,
        LE,
        Lep_d
    }

    public enum ParametersReport
    {
        none = -1,
        Lpk = 0,
        Leq,
        LFmx,
        LSmx,
        LImx,
        LFmn,
        LSmn,
        LImn,
        LE,
        LeqI,
        L1,
        L2,
        L3,
        L4,
        OL
    }
}

/*
 * Fills the setup body with parameter codes for the SLM group. Profile, Spectral and FFT leave it
 * as it is, and values outside GruppoSingle throw ArgumentOutOfRangeException.
 */
namespace Galdetix.Ns1.Dodl2Dl5;

using System.Collections.Generic;

public class SetupSingle : SetupBase
{
    public void SetParte2(GruppoSingle gruppo, List<ParametersSlm> parameters)
    {
        switch (gruppo)
        {
            case GruppoSingle.Slm:
                SetParametersSlm(parameters);
                break;
            case GruppoSingle.Profile:
            case GruppoSingle.Spectral:
            case GruppoSingle.FFT:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(gruppo), "Gruppo non supportato");
        }
    }

    private void SetParametersSlm(List<ParametersSlm> parameters)
    {
        // Writes at most five codes, each in the even byte of a two-byte slot; Leq at i = 1 sets
        // Parte2[2] = 3. Parte2 starts empty, so it must hold at least 2·n−1 bytes, or
        // IndexOutOfRangeException is thrown.
        for (var i = 0; i < parameters.Count && i < 5; i++)
        {
            Parte2[i * 2] = (byte)parameters[i];
        }
    }
}

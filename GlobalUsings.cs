global using BaseLogged = Galdetix.Ns1.Dodl2Dl5.BaseLogged;
// The connection's third-octave series have the octave series' shape (a band list per timestamp).
global using Thirdoctavemeasures = MiriLia.NsModules.Octavemeasures;
global using ThirdOctaveMeasureValue = MiriLia.NsModules.OctaveMeasureValue;

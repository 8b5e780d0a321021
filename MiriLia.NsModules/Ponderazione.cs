/*
 * Builds a frequency weighting curve from tab-separated text, read either from a file or from
 * lines already in memory. Each line gives a frequency and a dB value. Curve keeps the dB value;
 * CurvePa keeps the same point passed through dBToPascal with 15 as its second argument and
 * divided by P0. Both constructors fill the two dictionaries in the same way.
 */
using MiriLia.NsUtility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MiriLia.NsModules
{
    public class Ponderazione
    {
        public string Id { get; private set; }
        public Dictionary<double, double> Curve { get; private set; } = new Dictionary<double, double>();
        public Dictionary<double, double> CurvePa { get; private set; } = new Dictionary<double, double>();
        #region COSTRUTTORI

        public Ponderazione(string id, string fileName)
        {
            this.Id = id;
            string[] lines = File.ReadAllLines(fileName);
            this.Curve.Clear();
            foreach (var line in lines)
            {
                var tmp = line.Split('\t');
                // Italian culture reads a comma as the decimal separator, so "31,5" parses as
                // 31.5; a line with fewer than two tab-separated fields throws
                // IndexOutOfRangeException.
                var freq = Convert.ToDouble(tmp[0], CultureInfo.GetCultureInfo("it"));
                var pDb = Convert.ToDouble(tmp[1], CultureInfo.GetCultureInfo("it"));
                // Dictionary.Add throws on a repeated frequency, so each frequency may appear only
                // once per source.
                this.Curve.Add(freq, pDb);
                this.CurvePa.Add(freq, FunzioniMatematiche.dBToPascal(pDb, 15) / FunzioniMatematiche.P0);
            }
        }

        public Ponderazione(string id, string[] lines)
        {
            this.Id = id;
            this.Curve.Clear();
            foreach (var line in lines)
            {
                var tmp = line.Split('\t');
                // This overload parses with Italian culture too, so the same text reads the same
                // as in the file constructor.
                var freq = Convert.ToDouble(tmp[0], CultureInfo.GetCultureInfo("it"));
                var pDb = Convert.ToDouble(tmp[1], CultureInfo.GetCultureInfo("it"));
                this.Curve.Add(freq, pDb);
                this.CurvePa.Add(freq, FunzioniMatematiche.dBToPascal(pDb, 15) / FunzioniMatematiche.P0);
            }
        }

        #endregion COSTRUTTORI

        #region PROPRIETÀ

        #endregion PROPRIETÀ

        #region METODI PUBBLICI

        #endregion METODI PUBBLICI

        #region FUNZIONI INTERNE DELLA CLASSE

        #endregion FUNZIONI INTERNE DELLA CLASSE
    }
}

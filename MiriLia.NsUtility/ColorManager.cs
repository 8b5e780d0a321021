/*
 * Hands out a sequence of colours. The first sixteen come from fixed dark or light lists, after
 * which colours are generated by placing a hex intensity from IntensityGenerator into the red,
 * green and blue slots chosen by PatternGenerator. A single counter, _index, drives both stages
 * and advances as colours are issued. Static helpers derive a maximum-contrast colour and a list
 * of value classes with graded colours, while instance helpers measure RGB distance and step away
 * from a colour until a given distance is exceeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace MiriLia.NsUtility
{
    public class ColorManager
    {
        /// <summary>
        /// Shared by NextColour, NextColour2 and NextColourAuto; it is also the index handed to the
        /// pattern and intensity generators.
        /// </summary>
        private int _index = 0;
        private const double _distance = 150;
        private IntensityGenerator intensityGenerator = new IntensityGenerator();

#pragma warning disable CA1416 // Convalida la compatibilità della piattaforma
        /// <summary>
        /// Both lists hold sixteen entries, so the Count of this list also bounds the index into
        /// the light list.
        /// </summary>
        private List<System.Drawing.Color> _fixedColors = new List<System.Drawing.Color>() { Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Olive, Color.Fuchsia, 
                                    Color.Maroon, Color.Khaki, Color.Gray, Color.Purple, Color.Aqua, Color.Navy, Color.Silver, Color.Teal, Color.Lime, Color.Gold };
        private List<System.Drawing.Color> _fixedColorsLight = new List<System.Drawing.Color>() {   Color.GhostWhite, Color.LightYellow, Color.LightGreen, Color.LightGray, Color.Olive, Color.Fuchsia,
                                                                Color.Maroon, Color.Khaki, Color.Orange, Color.Purple, Color.Aqua, Color.Navy, Color.Silver, Color.Teal, Color.Lime, Color.Gold };
#pragma warning restore CA1416 // Convalida la compatibilità della piattaforma

        /// <summary>
        /// Advances the sequence by indexStart colours, so the first colour returned afterwards is
        /// the one at that position.
        /// </summary>
        public ColorManager(int indexStart)
        {
            for (int i = 0; i < indexStart; i++)
            {
                NextColour();
            }
        }

        public Color NextColourAuto()
        {
            // E.g. at _index 0 the pattern is {0}0000 and the intensity FF, giving FF0000, which
            // is parsed as red 255, green 0, blue 0.
            string pattern = PatternGenerator.NextPattern(_index);
            string intensity = string.Format(pattern, intensityGenerator.NextIntensity(_index));
            _index++;
            Color colore = Color.FromArgb(int.Parse(intensity.Substring(0, 2), NumberStyles.HexNumber),
                                            int.Parse(intensity.Substring(2, 2), NumberStyles.HexNumber),
                                            int.Parse(intensity.Substring(4, 2), NumberStyles.HexNumber));
            return colore;
        }

        public Color NextColour(int skip = 0, bool light = false)
        {
            Color newColour = Color.Black;
            // skip is used only while _index is still 0; once any colour has been issued it is
            // ignored.
            _index = _index > 0 ? _index : skip;
            if (_index < _fixedColors.Count)
            {
                if (light)
                {
                    newColour = _fixedColorsLight[_index];
                }
                else
                {
                    newColour = _fixedColors[_index];
                }
                // Only this branch advances _index here; the generated branch advances it inside
                // NextColourAuto.
                _index++;
            }
            else
            {
                newColour = NextColourAuto();
            }
            return newColour;
        }
        /// <summary>
        /// Fixed colours are read at the given index without touching _index, but from index 16
        /// onward NextColourAuto is called, which does advance it.
        /// </summary>
        public Color NextColour2(int index, bool light = false)
        {
            Color newColour = Color.Black;
            if (index < _fixedColors.Count)
            {
                if (light)
                {
                    newColour = _fixedColorsLight[index];
                }
                else
                {
                    newColour = _fixedColors[index];
                }
            }
            else
            {
                newColour = NextColourAuto();
            }
            return newColour;
        }

        /// <summary>
        /// Restituisce un colore che si discosta dal parametro di input di una distanza euclediana pari al valore di distance
        /// </summary>
        /// <param name="near"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        public Color NearColour(Color near, double distance = 0)
        {
            // Zero selects the default distance of 150.
            if (distance == 0)
            {
                distance = _distance;
            }
            double dist = 0.0;
            Color newColor = near;
            int counter = 0;
            int ro = 1, go = 1, bo = 1;
            // Each pass nudges one channel by one step, rotating red, green, blue, until the
            // distance from the starting colour exceeds the limit; a channel at 255 switches to
            // stepping down and keeps that direction. From black with the default 150 the result
            // is (87,87,86), since (87,86,86) is still only about 149.5 away.
            do
            {
                if (counter == 0)
                {
                    if (newColor.R == 255)
                    {
                        ro = -1;
                    }
                    // FromArgb with three arguments yields an opaque colour, whatever the alpha of
                    // near.
                    newColor = Color.FromArgb(newColor.R + ro, newColor.G, newColor.B);
                }
                else if (counter == 1)
                {
                    if (newColor.G == 255)
                    {
                        go = -1;
                    }
                    newColor = Color.FromArgb(newColor.R, newColor.G + go, newColor.B);
                }
                else if (counter == 2)
                {
                    if (newColor.B == 255)
                    {
                        bo = -1;
                    }
                    newColor = Color.FromArgb(newColor.R, newColor.G, newColor.B + bo);
                }
                dist = Distance(near, newColor);
                counter = ++counter % 3;
            } while (dist <= distance);
            return newColor;
        }

        /// <summary>
        /// Restituisce la distanza euclediana di due colori
        /// </summary>
        /// <param name="c1"></param>
        /// <param name="c2"></param>
        /// <returns></returns>
        public double Distance(Color c1, Color c2)
        {
            double r1 = System.Convert.ToDouble(c1.R);
            double g1 = System.Convert.ToDouble(c1.G);
            double b1 = System.Convert.ToDouble(c1.B);
            double r2 = System.Convert.ToDouble(c2.R);
            double g2 = System.Convert.ToDouble(c2.G);
            double b2 = System.Convert.ToDouble(c2.B);
            return System.Math.Sqrt(System.Math.Pow(r2 - r1, 2) +
                               System.Math.Pow(g2 - g1, 2) +
                               System.Math.Pow(b2 - b1, 2));
        }

        public static System.Drawing.Color GetMaxContrast(Color c)
        {
            // Each channel flips to the opposite extreme, with the threshold above 128; e.g.
            // (200,50,128) gives (0,255,255).
            int red = c.R > 128 ? 0 : 255;
            int green = c.G > 128 ? 0 : 255;
            int blue = c.B > 128 ? 0 : 255;
            return Color.FromArgb(red, green, blue);
        }

        /// <summary>
        /// Splits the interval into ceil(width / class width) classes, clamps the last End to the
        /// overall End and spreads colour bytes evenly from 0; e.g. 0 to 10 with width 3 gives
        /// [0,3], [3,6], [6,9], [9,10] with bytes 0, 85, 170, 255.
        /// </summary>
        public static IList<ColorIntensity> GetIntiensities(Intervallo<double> intervalloComplessivo, double ampiezzaClassi, Func<byte, Color> GetIntensityColorFunc)
        {
            int numeroClassi = (int)System.Math.Ceiling((intervalloComplessivo.End - intervalloComplessivo.Start) / ampiezzaClassi);
            List<ColorIntensity> listaColorIntensity = new List<ColorIntensity>();
            int incremento = (int)System.Math.Truncate(255.0 / (numeroClassi - 1));
            for (int i = 0; i < numeroClassi; i++)
            {
                listaColorIntensity.Add(new ColorIntensity() { Range = new Intervallo<double>() { Start = intervalloComplessivo.Start + (i * ampiezzaClassi), End = (intervalloComplessivo.Start + ((i + 1) * ampiezzaClassi)) <= intervalloComplessivo.End ? intervalloComplessivo.Start + ((i + 1) * ampiezzaClassi) : intervalloComplessivo.End }, Color = GetIntensityColorFunc((byte)(i * incremento)) });
            }
            return listaColorIntensity;
        }

        /// <summary>
        /// https://stackoverflow.com/a/40640925
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        private static double GetComponentG(byte component)
        {
            // Power curve above 10 and a straight division at 10 or below; e.g. 255 maps to about
            // 0.998 and 10 to about 0.003.
            if (component > 10)
            {
                return System.Math.Pow(((double)component / 269.0) + 0.0513, 2.4);
            }
            else
            {
                return component / 3294.0;
            }
        }


    }
}

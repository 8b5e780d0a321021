using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.Versioning;

namespace MiriLia.NsUtility
{
    public static class Images
    {
        /// <summary>
        /// Appends the specified bitmap.
        /// </summary>
        /// <param name="bmp1">La prima componente.</param>
        /// <param name="bmp2">La seconda componente.</param>
        /// <returns>Bitmap risultato.</returns>
        public static Bitmap Append(Bitmap bmp1, Bitmap bmp2)
        {
            // The result is as wide as bmp1 only; a wider bmp2 is cut off on the right.
            Bitmap tmp = new Bitmap(bmp1.Width, bmp1.Height + bmp2.Height);
            using (Graphics g = Graphics.FromImage(tmp))
            {
                g.DrawImage(bmp1, 0, 0);
                // bmp2 starts right below bmp1, at y equal to bmp1.Height.
                g.DrawImage(bmp2, 0, bmp1.Height);
            }
            return tmp;
        }

        /// <summary>
        /// Tiles the specified bitmap.
        /// </summary>
        /// <param name="bmp1">La prima componente.</param>
        /// <param name="bmp2">La seconda componente.</param>
        /// <returns>Bitmap risultato.</returns>
        public static Bitmap Tile(Bitmap bmp1, Bitmap bmp2)
        {
            // The result is as tall as bmp1 only; a taller bmp2 is cut off at the bottom.
            Bitmap tmp = new Bitmap(bmp1.Width + bmp2.Width, bmp1.Height);
            using (Graphics g = Graphics.FromImage(tmp))
            {
                g.DrawImage(bmp1, 0, 0);
                // bmp2 starts right after bmp1, at x equal to bmp1.Width.
                g.DrawImage(bmp2, bmp1.Width, 0);
            }
            return tmp;
        }


        /// <summary>
        /// Color un area di un'immagine.
        /// </summary>
        /// <param name="bitmap">Bitmap</param>
        /// <param name="point1">Punto partenza</param>
        /// <param name="area">Area da riempire</param>
        /// <returns></returns>
        public static List<Point> GetAreaSameColor(Bitmap bitmap, Point point1, List<Point> area)
        {
            Stack<(Point Left, Point Right)> stack = new Stack<(Point Left, Point Right)>();
            HashSet<(Point Left, Point Right)> flood = new HashSet<(Point Left, Point Right)>();

            // The seed colour is read once here; the point must lie inside the bitmap or GetPixel
            // throws.
            Color pixel = bitmap.GetPixel(point1.X, point1.Y);
            LineSearch(bitmap, pixel, point1, area, stack, flood);

            while (stack.Count > 0)
            {
                var s = stack.Pop();
                // Each popped run is expanded one row down and one row up, trying every column of
                // the run as a new seed; Left.Y and Right.Y are always the same row.
                if (s.Left.Y + 1 < bitmap.Height)
                {
                    for (int x = s.Left.X; x <= s.Right.X; x++)
                    {
                        LineSearch(bitmap, pixel, new Point(x, s.Left.Y + 1), area, stack, flood);
                    }
                }
                if (s.Left.Y > 0)
                {
                    for (int x = s.Left.X; x <= s.Right.X; x++)
                    {
                        LineSearch(bitmap, pixel, new Point(x, s.Left.Y - 1), area, stack, flood);
                    }
                }
            }

            // Determino il bounding path
            var ant = GetBoundingPath(bitmap, pixel, area);
            return area;

        }

        public static Bitmap ColoraArea(Bitmap bmp, Point point, Color color)
        {
            List<Point> area = new List<Point>();
            // The fill works on a full-size clone, so the source bitmap is left unchanged; the
            // caller owns the returned bitmap.
            Bitmap b = bmp.Clone(new RectangleF(0, 0, bmp.Width, bmp.Height), PixelFormat.DontCare);
            area = GetAreaSameColor(b, new Point(point.X, point.Y), area);
            for (int i = 0; i < area.Count; i++)
            {
                b.SetPixel(area[i].X, area[i].Y, color);
            }
            return b;
        }
        /// <summary>
        /// Linesearch.
        /// </summary>
        /// <param name="bitmap">Bitmap</param>
        /// <param name="pixel">Colore del pixel</param>
        /// <param name="point1">Point1</param>
        /// <param name="area">Area</param>
        /// <param name="stack">Stack sul quale inserire i punti da esaminare.</param>
        /// <param name="flood">lista dei bordi, necessaria per evitare loop.</param>
        private static void LineSearch(
            Bitmap bitmap,
            Color pixel,
            Point point1,
            List<Point> area,
            Stack<(Point Left, Point Right)> stack,
            HashSet<(Point Left, Point Right)> flood)
        {
            // Only pixels exactly equal to the seed colour, alpha included, belong to the area.
            if (bitmap.GetPixel(point1.X, point1.Y) == pixel)
            {
                // Linea della nuova area
                (Point Left, Point Right) row = (point1, point1);
                // A pixel may be added to the area more than once when several scans start inside
                // the same run, so the list can hold duplicates.
                area.Add(point1);

                // A destra
                for (int x = point1.X + 1; x < bitmap.Width; x++)
                {
                    if (bitmap.GetPixel(x, point1.Y) != pixel)
                        break;
                    Point actualPoint = new Point(x, point1.Y);
                    row.Right = actualPoint;
                    // Colorare
                    area.Add(actualPoint);
                }
                // a sinistra
                for (int x = point1.X - 1; x >= 0; x--)
                {
                    if (bitmap.GetPixel(x, point1.Y) != pixel)
                        break;
                    Point actualPoint = new Point(x, point1.Y);
                    row.Left = actualPoint;
                    // Colorare
                    area.Add(actualPoint);
                }
                // Inserisci la linea nello stack per le ricerce successive.
                if (!flood.Contains(row))
                {
                    stack.Push(row);
                    flood.Add(row);
                }
            }
        }

        /// <summary>
        /// Recupero di tutti i path a partire dal dizionario iniziale. Data la struttura delle linee è un metodo ricorsivo.
        /// </summary>
        /// <param name="phase1"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        private static List<(Point Key, Point Value)> GetBezierArray(Dictionary<Point, List<Point>> phase1, Point? start = null)
        {
            List<(Point Key, Point Value)> result = new List<(Point Key, Point Value)>();

            // With no start the first dictionary key is used, so an empty dictionary makes First
            // throw.
            Point next = start ?? phase1.Keys.First();
            if (phase1.ContainsKey(next))
            {
                (Point Key, Point Value) toAdd = new();
                toAdd.Key = next;
                List<Point>? values = phase1[next];
                // Each edge is removed before recursing, so every segment is emitted once and the
                // walk stops when a corner has no outgoing edges left.
                while (values?.Count > 0)
                {
                    toAdd.Value = values[0];
                    phase1[next].Remove(toAdd.Value);
                    result.Add(toAdd);
                    // Recursion depth grows with the length of the path, one call per edge
                    // followed.
                    result.AddRange(GetBezierArray(phase1, toAdd.Value));
                }
            }
            return result;

        }

        /// <summary>
        /// Recupera il contorno.
        /// </summary>
        /// <remarks>Dictionary Key: Segnaposto che ha un rimando nella Value</remarks>
        /// <param name="bitmap">Bitmap</param>
        /// <param name="pixel">pixel</param>
        /// <param name="area">Area da colorare</param>
        /// <returns>ret</returns>
        private static Dictionary<Point, List<Point>> GetBoundingPath(Bitmap bitmap, Color pixel, List<Point> area)
        {
            Dictionary<Point, List<Point>> ret = new Dictionary<Point, List<Point>>();
            for (int i = 0; i < area.Count; i++)
            {
                // Each side of an area pixel facing a different colour, or the bitmap border,
                // yields one unit edge between pixel corners. For pixel (3,5) with a foreign right
                // neighbour the edge runs from corner (4,5) to (4,6).
                if (area[i].X + 1 == bitmap.Width // next X is out of bound?
                    || bitmap.GetPixel(area[i].X + 1, area[i].Y) != pixel)
                {
                    //pixel not in area, bound edge
                    Point key = new Point(area[i].X + 1, area[i].Y);
                    Point value = new Point(area[i].X + 1, area[i].Y + 1);
                    AddToAnt(ret, key, value);
                }
                if (area[i].X == 0 // last X is out of bound?
                    || bitmap.GetPixel(area[i].X - 1, area[i].Y) != pixel)
                {
                    //pixel not in area,
                    Point key = new Point(area[i].X, area[i].Y);
                    Point value = new Point(area[i].X, area[i].Y + 1);
                    AddToAnt(ret, key, value);
                }
                if (area[i].Y + 1 == bitmap.Height // next Y is out of bound?
                    || bitmap.GetPixel(area[i].X, area[i].Y + 1) != pixel)
                {
                    //pixel not in area,
                    Point key = new Point(area[i].X, area[i].Y + 1);
                    Point value = new Point(area[i].X + 1, area[i].Y + 1);
                    AddToAnt(ret, key, value);
                }
                if (area[i].Y == 0 // previous Y is out of bound?
                    || bitmap.GetPixel(area[i].X, area[i].Y - 1) != pixel)
                {
                    //pixel not in area,
                    Point key = new Point(area[i].X, area[i].Y);
                    Point value = new Point(area[i].X + 1, area[i].Y);
                    AddToAnt(ret, key, value);
                }
            }
            return ret;
        }

        /// <summary>
        /// Aggiunge un rimando _ultrarapido_ all'interno del dizionario.
        /// </summary>
        /// <param name="ret">Dizionario da integrare</param>
        /// <param name="key">Chiave di ricerca</param>
        /// <param name="value">Valore</param>
        private static void AddToAnt(Dictionary<Point, List<Point>> ret, Point key, Point value)
        {
            // A segment is stored under whichever endpoint already has a list; a new list is
            // created only when neither endpoint is a key yet, so an edge seen from either end is
            // kept once.
            if (!ret.ContainsKey(key) && !ret.ContainsKey(value))
            {
                ret.Add(key, new List<Point>());
            }

            if (ret.ContainsKey(key) && !ret[key].Contains(value))
            {
                ret[key].Add(value);
            }
            else if (ret.ContainsKey(value) && !ret[value].Contains(key))
            {
                ret[value].Add(key);
            }
        }
    }
}

/*
 * Plain mutable value type pairing X and Y coordinates with an index, a string parameter and a
 * sort order that defaults to -1.
 */
namespace MiriLia.NsUtility
{
    public struct GraphicPoint
    {
        public double pointX;
        public double pointY;
        public int pointIndex;
        public string param;
        public int sortOrder;
        public GraphicPoint(double x, double y, int index, string param, int sortOrder = -1)
        {
            pointX = x;
            pointY = y;
            pointIndex = index;
            this.param = param;
            this.sortOrder = sortOrder;
        }
    }
}

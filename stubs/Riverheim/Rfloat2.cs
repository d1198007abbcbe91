// Stand-in for the Riverheim world-generator plug-in: a world-plane point.
using System.Globalization;

namespace Riverheim
{
    public struct Rfloat2
    {
        public double x;
        public double y;

        public Rfloat2(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double Length => System.Math.Sqrt(x * x + y * y);

        public override string ToString() => "(" + x.ToString("0.###", CultureInfo.InvariantCulture) + ", " + y.ToString("0.###", CultureInfo.InvariantCulture) + ")";
    }
}

/*
 * Decides whether any plane in a list differs from the world XY plane, by reading the
 * Origin/XAxis/YAxis objects that SerializeGenericValue produces.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Net.Http;
using Rhino;

namespace ValriVan.Components
{
    public partial class GHScriptToJson : GH_Component
    {
        // Helper to check if any planes have non-default values
        private bool HasNonDefaultPlaneValues(List<object> values)
        {
            // A plane counts as default only when all nine numbers are within 0.001 of origin
            // (0,0,0), X axis (1,0,0) and Y axis (0,1,0). For example, an origin at (0,0,0.0005)
            // is still default but one at (0,0,5) is not. An item missing any member counts as
            // non-default, and an empty list returns false.
            foreach (dynamic value in values)
            {
                try
                {
                    double x = Convert.ToDouble(value.Origin.X);
                    double y = Convert.ToDouble(value.Origin.Y);
                    double z = Convert.ToDouble(value.Origin.Z);
                    double xx = Convert.ToDouble(value.XAxis.X);
                    double xy = Convert.ToDouble(value.XAxis.Y);
                    double xz = Convert.ToDouble(value.XAxis.Z);
                    double yx = Convert.ToDouble(value.YAxis.X);
                    double yy = Convert.ToDouble(value.YAxis.Y);
                    double yz = Convert.ToDouble(value.YAxis.Z);

                    bool isDefault = Math.Abs(x) < 0.001 && Math.Abs(y) < 0.001 && Math.Abs(z) < 0.001 &&
                                    Math.Abs(xx - 1.0) < 0.001 && Math.Abs(xy) < 0.001 && Math.Abs(xz) < 0.001 &&
                                    Math.Abs(yx) < 0.001 && Math.Abs(yy - 1.0) < 0.001 && Math.Abs(yz) < 0.001;
                    if (!isDefault) return true;
                }
                catch { return true; }
            }
            return false;
        }
    }
}

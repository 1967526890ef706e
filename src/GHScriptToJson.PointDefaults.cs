/*
 * Returns true once any point has a coordinate beyond 0.001 in magnitude or cannot be read, so an
 * empty or all-near-origin list gives false.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ValriVan.Components
{
    public partial class GHScriptToJson : GH_Component
    {
        private bool HasNonDefaultPointValues(List<object> values)
        {
            foreach (var point in values) {
                try {
                    // Dynamic access accepts any type with X, Y and Z members, and a missing
                    // member throws into the catch.
                    double x = Convert.ToDouble(((dynamic)point).X);
                    double y = Convert.ToDouble(((dynamic)point).Y);
                    double z = Convert.ToDouble(((dynamic)point).Z);
                    // The test is strict, so a coordinate of exactly 0.001 stays default while
                    // -0.002 counts.
                    if (Math.Abs(x) > 0.001 || Math.Abs(y) > 0.001 || Math.Abs(z) > 0.001) return true;
                } catch {
                    return true; // If any error occurs, default to including them
                }
            }
            return false;
        }
    }
}

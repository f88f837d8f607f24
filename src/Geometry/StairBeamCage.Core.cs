/*
 * Groups a stair support beam with its link diameter, bars, point-value pairs and stations in
 * mutable public fields.
 */
using System;
using System.Collections.Generic;
using ObtaVio.Core;

namespace ObtaVio.Geometry
{
    public sealed class StairBeamCage
    {
        public StairSupportBeam Beam;
        public double LinkDiameter;
        /// <summary>
        /// The lists start empty, so callers can add to them without a null check.
        /// </summary>
        public List<Bar> Bars = new List<Bar>();
        public List<Tuple<V3, double>> Longitudinal = new List<Tuple<V3, double>>();
        public List<double> Stations = new List<double>();
    }
}

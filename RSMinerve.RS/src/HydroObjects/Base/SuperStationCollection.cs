/*
 * Keeps a set of stations with their straight-line distance from a reference point and weights
 * them by inverse squared distance. UpdateCoordinates must come before Add, since distance is
 * fixed when a station is added and moving the point later does not recompute it.
 * ComputeInverseDistanceWeighting makes the weights sum to one, drops stations weighted under the
 * threshold and reweights the rest. FindClosest selects up to nbMax stations by distance in one
 * pass.
 */
using RSMinerve.Base;

using RSMinerve.DB;

using System.Collections.Generic;

using System.Linq;

using System;

namespace RSMinerve.RS.HydroObjects.Base
{
    public class SuperStationCollection : List<SuperStation>
    {
        /// <summary>
        /// Used both as the smallest allowed distance, which avoids dividing by zero for a station
        /// on the point, and as the smallest weight a station may keep.
        /// </summary>
        private const double weightingThreshold = 1e-3;
        private double xCoordinate;
        private double yCoordinate;

        public SuperStationCollection(CategoryEnum sensorCategory, bool isPositive, bool isRequired)
        {
            SensorCategory = sensorCategory;
            IsPositive = isPositive;
            IsRequired = isRequired;
        }

        public CategoryEnum SensorCategory { get; private set; }
        public double ElevationGradient { get; private set; }
        public double ElevationGradMultiplier { get; private set; }
        public double Multiplier { get; private set; }
        public double Offset { get; private set; }
        public bool IsPositive { get; private set; }
        public bool IsRequired { get; private set; }

        internal void Add(List<RSMinerve.DB.Station> stations)
        {
            foreach (RSMinerve.DB.Station station in stations)
            {
                // Euclidean distance in the plane: point (0,0) and station (3,4) give 5.
                SuperStation ss = new SuperStation() { Station = station, Distance = Math.Pow((Math.Pow(xCoordinate - station.X, 2)) + (Math.Pow(yCoordinate - station.Y, 2)), 0.5) };
                Add(ss);
            }
        }

        internal void Add(RSMinerve.DB.Station station)
        {
            SuperStation ss = new SuperStation() { Station = station, Distance = Math.Pow((Math.Pow(xCoordinate - station.X, 2)) + (Math.Pow(yCoordinate - station.Y, 2)), 0.5) };
            Add(ss);
        }

        internal void UpdateCoordinates(double xcoordinate, double ycoordinate)
        {
            xCoordinate = xcoordinate; yCoordinate = ycoordinate;
        }

        internal void UpdateVariables(double elevationGradient, double elevationGradMultiplier, double multiplier, double offset)
        {
            this.ElevationGradient = elevationGradient;
            this.ElevationGradMultiplier = elevationGradMultiplier;
            this.Multiplier = multiplier;
            this.Offset = offset;
        }

        /// <summary>
        /// Compute the weight of each stations using inverse distance weighting
        /// </summary>
        internal void ComputeInverseDistanceWeighting()
        {
            // Removing stations only enlarges the share of those left, so a single reweighting
            // after removal cannot push any of them back under the threshold.
            InternalComputeInverseDistanceWeighting();

            //if one station has a weight lower than the threshold, then it has to be removed and the weighthing reapplied.
            List<SuperStation> lowerWeight = this.Where(x => x.Weight < weightingThreshold).ToList();

            if (lowerWeight.Any())
            {
                foreach (SuperStation ss in lowerWeight)
                {
                    this.Remove(ss);
                }

                InternalComputeInverseDistanceWeighting();
            }
        }

        private void InternalComputeInverseDistanceWeighting()
        {
            double totalWeight = 0;

            foreach (SuperStation ss in this)
            {
                // The clamp is written back to the station, so its stored Distance stays changed
                // afterwards.
                ss.Distance = Math.Max(ss.Distance, weightingThreshold);

                totalWeight += (1.0 / Math.Pow(ss.Distance, 2));
            }

            foreach (SuperStation ss in this)
            {
                // With distances 1 and 2 the inverse squares are 1 and 0.25, total 1.25, so the
                // weights are 0.8 and 0.2.
                ss.Weight = (1.0 / Math.Pow(ss.Distance, 2) / totalWeight);
            }
        }

        /// <summary>
        /// Find the closests stations
        /// </summary>
        /// <param name="nbMax"></param>
        /// <returns></returns>
        internal List<SuperStation> FindClosest(int nbMax)
        {
            List<SuperStation> closests = new List<SuperStation>();

            // One-based position in the collection; the first nbMax stations are taken without
            // comparison, and distMax tracks the farthest among them.
            int iS = 1;
            double distMax = 0.0;
            bool flag2;
            int indi;

            foreach (SuperStation ss in this)
            {
                if (iS <= nbMax)
                {
                    closests.Add(ss);

                    if (ss.Distance > distMax)
                    {
                        distMax = ss.Distance;
                    }
                }
                else
                {
                    flag2 = false;
                    // A later station replaces the current farthest only when strictly closer, so
                    // on equal distances the earlier station stays.
                    if (ss.Distance < distMax)
                    {
                        indi = 0;
                        foreach (SuperStation ss2 in closests)
                        {
                            // When several kept stations share the largest distance, the last one
                            // found is the one replaced.
                            if (ss2.Distance == distMax)
                            {
                                indi = closests.IndexOf(ss2);
                                flag2 = true;
                            }
                        }

                        if (flag2)
                        {
                            closests.Remove(closests[indi]);
                            closests.Add(ss);
                            // The appended 0.0 keeps Max from throwing if the list is empty.
                            distMax = (from ss2 in closests select ss2.Distance).Concat(new[] {0.0}).Max();
                        }
                    }
                }
                iS += 1;
            }

            // The result is in insertion order, not sorted by distance, and is empty when nbMax is
            // zero or negative.
            return closests;
        }
    }
}

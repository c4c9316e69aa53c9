/*
 * Models a channel cross-section as a function of water height h. Subclasses supply area A, top
 * width B, wetted perimeter P and the moment I1, and the base class builds hydraulic radius,
 * celerity, Strickler velocity and flow, friction slope and Froude number on them. Height from
 * area, normal height from flow and critical height are found by stepping h upward until the
 * residual changes sign, then refining with false-position interpolation until the absolute
 * residual is below Precision. SectionTrapeze gives closed forms for a trapezoid with base width
 * B0 and side slope m, including a direct inverse for Height.
 */
using System;

namespace RSMinerve.RS.HydroObjects.Base
{
    public abstract class Section
    {
        #region Private properties ...................................................
        /// <summary>
        /// Precision for computations
        /// </summary>
        internal const double Precision = 1E-06;
        #endregion

        #region Virtual abstract methods .............................................
        /// <summary>
        /// Wetted area at height h; the solvers below evaluate it at very small positive heights,
        /// starting from 1e-18.
        /// </summary>
        public abstract double A(double h);

        /// <summary>
        /// Top (free-surface) width at height h; Celerity divides by it and CriticalHeight raises
        /// it to the power -0.5.
        /// </summary>
        public abstract double B(double h);

        /// <summary>
        /// Wetted perimeter; Rh returns 0 when it is not positive instead of dividing by it.
        /// </summary>
        public abstract double P(double h);

        /// <summary>
        /// First moment of the wetted area; for SectionTrapeze it equals the integral of (h - z)
        /// times the width at z over the depth.
        /// </summary>
        public abstract double I1(double h);
        #endregion

        #region Virtual methods ......................................................
        /// <summary>
        /// Solve height from section area using Ridders method
        /// </summary>
        public virtual double Height(double A)
        {
            // A non-positive target area maps to zero height, because A(h) - target would stay
            // positive and the bracketing loop could never find a sign change.
            if (A <= 0) return 0.0;
            // Starts just above zero so the first residual is taken on a positive height.
            double x1 = 1e-18;
            double x2 = 0.0, x3;
            double f1 = this.A(x1) - A;
            double f2, f3;
            int i = 0;

            do
            {
                i += 1;
                // Bracketing phase: h is walked upward in 0.3 m steps, with the previous point
                // kept in x3/f2, until A(h) - target changes sign; after 1000 steps (about 300 m)
                // 0 is returned.
                if (i > 1000)
                {
                    // drag h back
                    return 0.0;
                }
                x3 = x1;
                f2 = f1;
                x1 = x3 + 0.3; // by steps of 0.3 m
                f1 = this.A(x1) - A;
            }
            while (!(f1 * f2 < 0)); // find root interval

            i = 0;
            do
            {
                i += 1;
                if (i > 100) // max iterations reached
                {
                    // After 100 refinements the latest estimate is returned, even if its residual
                    // is still above Precision.
                    return x2;
                }
                // False-position step: the secant through (x3, f2) and (x1, f1) crosses zero at
                // x2, which lies inside the bracket.
                x2 = (x3 * f1 - x1 * f2) / (f1 - f2);//iterative solve
                f3 = this.A(x2) - A;
                // A sign change between x3 and x2 means the root lies there, so x2 replaces the
                // upper end x1; otherwise it replaces the lower end x3, keeping the bracket valid.
                if (f2 * f3 < 0)
                {
                    x1 = x2;
                    f1 = f3;
                }
                else
                {
                    x3 = x2;
                    f2 = f3;
                }
            }
            while (!(Math.Abs(f3) < Precision)); // find root at desired precision

            return x2;
        }
        /// <summary>
        /// Compute hydraulic rediuys from height
        /// </summary>
        public virtual double Rh(double h)
        {
            // The negated comparisons also return 0 for a NaN height or perimeter.
            if (!(h > 0)) return 0;
            var p = P(h);
            if (!(p > 0)) return 0;
            return A(h) / p;
        }

        /// <summary>
        /// Compute celerity from height
        /// </summary>
        public double Celerity(double h)
        {
            if (h > 0)
            {
                double A = this.A(h);
                double B = this.B(h);

                // rectangular
                if (B > 0)
                {
                    // A/B is the hydraulic depth with g = 9.81; when B is not positive the height
                    // h itself is used as the depth.
                    return Math.Sqrt(9.81 * A/B);
                }
                return Math.Sqrt(9.81 * h);
            }

            return 0;
        }

        /// <summary>
        /// Compute normal height from flow rate using Ridders method
        /// </summary>
        public double NormalHeight(double Q, double J0, double K)
        {
            // Zero or negative flow returns height 0 before any search.
            if (Q <= 0) return 0;
            double x1 = 1e-8;
            double x2 = 0.0, x3;
            // The slope sign is dropped so its square root is real; the normal height is the same
            // for either slope direction.
            J0 = Math.Abs(J0);
            // Manning-Strickler residual: h solves A(h) Rh(h)^(2/3) = Q / (K sqrt(J0)), with the
            // same bracket-then-false-position scheme as Height but 0.5 m steps from 1e-8.
            double f1 = A(x1) * Math.Pow(Rh(x1), 2.0 / 3.0) - Q / K / Math.Pow(J0, 0.5);
            double f2, f3;
            int i = 0;

            do
            {
                i += 1;
                if (i > 1000)
                {
                    return 0.0;
                }
                x3 = x1;
                f2 = f1;
                x1 = x3 + 0.5;
                f1 = A(x1) * Math.Pow(Rh(x1), 2.0 / 3.0) - Q / K / Math.Pow(J0, 0.5);
            }
            while (!(f1 * f2 < 0));

            i = 0;
            do
            {
                i += 1;
                if (i > 100)
                {
                    return x2;
                }
                x2 = (x3 * f1 - x1 * f2) / (f1 - f2);
                f3 = A(x2) * Math.Pow(Rh(x2), 2.0 / 3.0) - Q / K / Math.Pow(J0, 0.5);
                if (f2 * f3 < 0)
                {
                    x1 = x2;
                    f1 = f3;
                }
                else
                {
                    x3 = x2;
                    f2 = f3;
                }
            }
            while (!(Math.Abs(f3) < Precision));

            return x2;
        }

        /// <summary>
        /// Compute critical heigth from flow rate using Ridders method
        /// </summary>
        public double CriticalHeight(double Q)
        {
            double racg = Math.Sqrt(9.81);
            double x1;
            double x2 = Precision, x3;
            double x4 = 0.0;
            Q = Math.Abs(Q);
            // Critical-flow residual A^1.5 / B^0.5 - |Q| / sqrt(g), which is zero where the Froude
            // number is 1; the search starts at h = Precision.
            double f1, f2 = Math.Pow(A(x2), 1.5) * Math.Pow(B(x2), -0.5) - Q / racg;
            double f3, f4;
            int i = 0;

            do
            {
                i += 1;
                if (i > 1000)
                {
                    return 0.0;
                }
                // In this method x1 is the lower end and x2 the upper end, the reverse of the
                // naming in Height and NormalHeight.
                x1 = x2;
                f1 = f2;
                x2 = x1 + 0.5;
                f2 = Math.Pow(A(x2), 1.5) * Math.Pow(B(x2), -0.5) - Q / racg;
            }
            while (!(f1 * f2 < 0));
            i = 0;
            do
            {
                i += 1;
                if (i > 100)
                {
                    return x4;
                }
                x4 = (x1 * f2 - x2 * f1) / (f2 - f1);
                f4 = Math.Pow(A(x4), 1.5) * Math.Pow(B(x4), -0.5) - Q / racg;
                // A sign change between x1 and x4 moves the upper end x2 to x4; otherwise x4
                // becomes the lower end.
                if (f1 * f4 < 0)
                {
                    x2 = x4;
                    f2 = f4;
                }
                else
                {
                    x1 = x4;
                    f1 = f4;
                }
            }
            while (!(Math.Abs(f4) < Precision));

            return x4;
        }

        /// <summary>
        /// Compute velocity using Strickler's law
        /// </summary>
        public virtual double Vn(double h, double J0, double K)
        {
            // Sign(J0) gives the velocity the direction of the slope, and its size is K sqrt|J0|
            // Rh^(2/3); for example K = 30, J0 = 0.01 and Rh = 1 give 3 m/s.
            return Math.Sign(J0) * K * Math.Sqrt(Math.Abs(J0)) * Math.Pow(Rh(h), 2.0 / 3.0);
        }

        /// <summary>
        /// Compute flow rate from height using Strickler's law
        /// </summary>
        public virtual double Qn(double h, double J0, double K)
        {
            return A(h) * Vn(h, J0, K);
        }

        /// <summary>
        /// Strickler friction from flow rate and height
        /// </summary>
        public double JfStrickler(double Q, double h, double K)
        {
            // Returns zero friction for a non-positive roughness, height or hydraulic radius
            // instead of dividing by them.
            if (!(K > 0)) return 0;
            if (!(h > 0)) return 0;
            var A = this.A(h);
            var Rh = this.Rh(h);
            if (!(Rh > 0)) return 0;
            // Inverts Strickler: J = Q|Q| / (A² K² Rh^(4/3)), so the friction slope keeps the sign
            // of Q.
            return Math.Abs(Q) * Q / A / A / K / K / Math.Pow(Rh, 4.0 / 3.0);
        }

        /// <summary>
        /// Froude number with flow rate and heigth
        /// </summary>
        public double Froude(double Q, double h)
        {
            var A = this.A(h);
            if (A <= 0) return 0;
            var V = Q / A;
            var c = Celerity(h);
            if (c <= 0) return 0;
            // Ratio of mean velocity Q/A to celerity; zero when either denominator is not
            // positive.
            return V / c;
        }

        /// <summary>
        /// Compute derivative Q by A from current Qn
        /// </summary>
        public double dQSurdA(double Q, double J0, double K)
        {
            // Zero flow returns zero directly instead of deriving around NormalHeight's zero
            // height.
            if (Q == 0) return 0;
            var h = NormalHeight(Q, J0, K);
            var A = this.A(h);
            // perturbate h
            var h2 = h + 0.0001;
            // Finite-difference dQ/dA: the height is raised by 0.1 mm above the normal height of
            // Q, and the Strickler flow there is compared with Q itself.
            var Q2 = Qn(h2, J0, K);
            var A2 = this.A(h2);
            // derivative
            return (Q2 - Q) / (A2 - A);
        }

        public static double Courant(double celerity, double dt, double dx)
        {
            // Courant number; for example 2 m/s, 60 s and 100 m give 1.2.
            return celerity * dt / dx;
        }
        #endregion
    }

    public class SectionTrapeze : Section
    {
        #region Properties ...........................................................
        /// <summary>
        /// Base with in meters
        /// </summary>
        public double B0 { get; set; }
        /// <summary>
        /// Slope, dimensionless
        /// </summary>
        public double m { get; set; }
        #endregion

        /// <summary>
        /// The defaults describe a 5 m base with 1:1 side slopes, so A(1) = 6 m².
        /// </summary>
        public SectionTrapeze()
        {
            m = 1.0;
            B0 = 5.0;
        }

        #region Methods ..............................................................
        /// <summary>
        /// Compute section area from height
        /// </summary>
        public override double A(double h)
        {
            if (h > 0)
                return (B0 + m * h) * h;
            return 0;
        }

        public override double Height(double A)
        {
            if (A > 0)
            {
                // With vertical sides (m = 0) and a zero base width, the method falls through and
                // returns 0.
                if (m == 0)
                {
                    if (B0 != 0)
                    {
                        return A / B0;
                    }
                }
                else
                {
                    // Positive root of m h² + B0 h - A = 0; with B0 = 5, m = 1 and A = 6 this
                    // gives (-5 + 7) / 2 = 1 m, matching A(1) = 6.
                    return (-B0 + Math.Sqrt(B0 * B0 + 4 * m * A)) / 2 / m;
                }
            }
            return 0;
        }

        public override double B(double h)
        {
            // The top width grows by m on each side per metre of height; at or below zero height
            // it is the base width.
            if (h > 0)
                return B0 + 2 * m * h;
            return B0;
        }

        public override double P(double h)
        {
            // Each sloped side adds h sqrt(1 + m²) to the perimeter.
            if (h > 0)
                return B0 + 2 * h * Math.Sqrt(1 + m * m);
            return B0;
        }

        public override double Rh(double h)
        {
            if (h <= 0) return 0;
            return A(h) / P(h);

        }

        /// <summary>
        /// Compute velocity using Strickler's law
        /// </summary>
        public override double Vn(double h, double J0, double K)
        {
            return Math.Sign(J0) * K * Math.Sqrt(Math.Abs(J0)) * Math.Pow(Rh(h), 2.0 / 3.0);
        }

        /// <summary>
        /// Compute flow rate using Strickler's law
        /// </summary>
        public override double Qn(double h, double J0, double K)
        {
            return A(h) * Vn(h, J0, K);
        }

        /// <summary>
        /// Compute flow rate from volume
        /// </summary>
        public double QnFromVolume(double volume, double J0, double K, double dx)
        {
            // Volume over reach length gives the mean wetted area; for example 600 m³ over 100 m
            // gives 6 m², a height of 1 m with the default shape, and the flow is Strickler
            // velocity times that area.
            double section = volume / dx;
            var h = Height(section);
            var v = Vn(h, J0, K);
            return v * section;
        }

        public override double I1(double h)
        {
            // B0 h²/2 + m h³/3 equals the integral of (h - z)(B0 + 2 m z) for z from 0 to h.
            if (h > 0)
                return B0 * h * h / 2 + m * h * h * h / 3;
            else
                return 0;
        }

        private double InversePeclet(double Q, double B, double J, double cel, double dx)
        {
            return Q / B / J / cel / dx;
        }
        #endregion
    }

}

/*
 * Angle helpers: wrapping a phase in degrees into [-180, 180) and converting between degrees and
 * radians.
 */
using System;

namespace Mirotix.Platform
{
    public class Maths
    {
        public static double ReducePhase(double phase_deg)
        {
            bool isNeg = phase_deg < 0;
            // The modulus works on the magnitude and the sign is restored after: 540 becomes 180
            // and returns -180; -190 stays -190 and returns 170.
            phase_deg = Math.Abs(phase_deg) % 360;
            phase_deg *= (isNeg ? -1 : 1);

            if (phase_deg >= 180)
                return (phase_deg - 360);
            if (phase_deg < -180)
                return (phase_deg + 360);

            return phase_deg;
        }

        public static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180; 
        }

        public static double ToDegrees(double radians)
        {
            return radians * 180 / Math.PI;
        }
    }
}

namespace Mirotix.Platform
{
    /// <summary>
    /// Helper functions on complex numbers.
    /// </summary>
    public static class ComplexMath
    {
        /// <summary>
        /// The complex conjugate: the imaginary part negated.
        /// </summary>
        public static ComplexNumber Conj(ComplexNumber x)
        {
            return new ComplexNumber(x.Real, -x.Imag);
        }

        /// <summary>
        /// The squared magnitude, Real^2 + Imag^2.
        /// </summary>
        public static double Norm(ComplexNumber x)
        {
            return x.Real * x.Real + x.Imag * x.Imag;
        }

        public static ComplexNumber GetNumber(double real, double imag)
        {
            return new ComplexNumber(real, imag);
        }
    }
}

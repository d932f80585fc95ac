/*
 * Complex value with public Real and Imag parts, arithmetic operators for complex and real
 * operands, text formatting, and binary serialization through Serializer. In the mixed operators a
 * double acts as a number with no imaginary part, so + and - change only the real part, while *
 * and / scale both parts. Serialize and Deserialize need matching precision queues, since each
 * handles Real and then Imag.
 */
using System.Collections.Generic;

namespace Mirotix.Platform
{
	public struct ComplexNumber : Serializer.ISerializable
	{
		public double Real;
		public double Imag;

		public ComplexNumber(double real, double imag)
		{
			Real = real;
			Imag = imag;
		}

    public static ComplexNumber operator +(ComplexNumber x, ComplexNumber y)
    {
      ComplexNumber z;
      z.Real = x.Real + y.Real;
      z.Imag = x.Imag + y.Imag;
      return (z);
    }

    public static ComplexNumber operator +(double x, ComplexNumber y)
    {
      ComplexNumber z;
      z.Real = x + y.Real;
      z.Imag = y.Imag;
      return (z);
    }

    public static ComplexNumber operator +(ComplexNumber x, double y)
    {
      ComplexNumber z;
      z.Real = x.Real + y;
      z.Imag = x.Imag;
      return (z);
    }

    public static ComplexNumber operator -(ComplexNumber x, ComplexNumber y)
    {
      ComplexNumber z;
      z.Real = x.Real - y.Real;
      z.Imag = x.Imag - y.Imag;
      return (z);
    }

    public static ComplexNumber operator -(double x, ComplexNumber y)
    {
      ComplexNumber z;
      z.Real = x - y.Real;
      // Subtracting from a real also negates the imaginary part: 5 - (2 + j3) gives 3 - j3.
      z.Imag = -y.Imag;
      return (z);
    }

    public static ComplexNumber operator -(ComplexNumber x, double y)
    {
      ComplexNumber z;
      z.Real = x.Real - y;
      z.Imag = x.Imag;
      return (z);
    }

    public static ComplexNumber operator -(ComplexNumber x)
    {
      // Goes through the double-times-complex operator, so both parts flip sign.
      ComplexNumber z = -1.0 * x;
      return (z);
    }

		public static ComplexNumber operator *(ComplexNumber x, ComplexNumber y) 
		{
			ComplexNumber n;
      // Uses (a+jb)(c+jd) = (ac-bd) + j(ad+bc): (1+j2)(3+j4) gives 3-8 = -5 and 4+6 = 10, so -5 +
      // j10.
      n.Real = x.Real * y.Real - x.Imag * y.Imag;
      n.Imag = x.Real * y.Imag + x.Imag * y.Real;
			return (n);
		}

    public static ComplexNumber operator *(double x, ComplexNumber y)
    {
      ComplexNumber z;
      z.Real = x * y.Real;
      z.Imag = x * y.Imag;
      return (z);
    }

		public static ComplexNumber operator *(ComplexNumber x, double y) 
		{
			ComplexNumber z;
      z.Real = x.Real * y;
      z.Imag = x.Imag * y;
			return (z);
		}

		public static ComplexNumber operator /(ComplexNumber x, ComplexNumber y) 
		{
			// Multiplies by the conjugate of y and then divides both parts by what
			// ComplexMath.Norm returns for y. If that is zero, double division yields infinity or
			// NaN rather than throwing.
			ComplexNumber z=x*ComplexMath.Conj(y);
			double n = ComplexMath.Norm(y);
      z.Real = z.Real / n;
      z.Imag = z.Imag / n;
			return (z);
		}

		public static ComplexNumber operator /(ComplexNumber x, double y) 
		{
			ComplexNumber z;
      z.Real = x.Real / y;
      z.Imag = x.Imag / y;
			return (z);
		}

    public static ComplexNumber operator /(double x, ComplexNumber y)
    {
      // The real dividend becomes a complex number first, so the same conjugate-and-divide steps
      // as complex division apply.
      ComplexNumber z, a = ComplexMath.GetNumber(x, 0);
      z = a * ComplexMath.Conj(y);
      double n = ComplexMath.Norm(y);
      z.Real = z.Real / n;
      z.Imag = z.Imag / n;
      return (z);
    }

    /// <summary>
    /// Provides a string representation of a complex number using a 6 decimal place format
    /// </summary>
    /// <returns>A string containing real and imaginary components</returns>
    public override string ToString()
    {
      return (ToString("E6"));
    }
    public string ToString(string decpl)
    {
      string strOut;
      // The sign of Imag picks the separator, and a negative part prints as its magnitude: (1, -2)
      // with "F1" gives "1.0 - j 2.0".
      if (Imag >= 0)
        strOut = Real.ToString(decpl) + " + j " + Imag.ToString(decpl);
      else
        strOut = Real.ToString(decpl) + " - j " + (-Imag).ToString(decpl);
      return (strOut);
    }

    /// <summary>
    /// Serialize the complex number using the given floating point serialisation precisions
    /// </summary>
    public byte[] Serialize(Queue<Serializer.Precision> precisions)
		{
      List<byte> bytes = new List<byte>();
      // Real first, then Imag; a single precision left in the queue serves both parts.
      bytes.AddRange(Serializer.Serialize(Real, precisions));
      bytes.AddRange(Serializer.Serialize(Imag, precisions));
			return (bytes.ToArray());
		}

		public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions)
		{
      // Reads in the order Serialize writes. The index moves past each part, so the caller can
      // continue after this value.
      Real = Serializer.Deserialize<double>(bytes, ref index, precisions);
      Imag = Serializer.Deserialize<double>(bytes, ref index, precisions);
		}

  }
}

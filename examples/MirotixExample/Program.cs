// Uses a few parts of Mirotix.Platform: the logger, complex numbers and their serialisation,
// the observable collection and ranges as dictionary keys.
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.Collections;

namespace MirotixExample
{
    public static class Program
    {
        public static void Main()
        {
            var logger = new Logger(null, true);
            Console.WriteLine("Version {0}, with build {1}", SoftwareInfo.GetVersion(false), SoftwareInfo.GetVersion(true));
            logger.Log("Running on Mono: {0}", SystemUtilities.IsMono());

            // (1+2j)(3-4j) = 11+2j, and |3+4j|² = 25, so z is 0.44+0.08j.
            var z = new ComplexNumber(1, 2) / new ComplexNumber(3, 4);
            logger.Log("(1+2j)/(3+4j) = {0}", z.ToString("F2"));

            byte[] bytes = Serializer.Serialize(z, Serializer.Precision.Signed_32bit_3DP);
            int index = 0;
            // The precision must match the one given to Serialize. index is passed by ref so that
            // Deserialize can move it.
            var back = Serializer.Deserialize<ComplexNumber>(bytes, ref index, Serializer.Precision.Signed_32bit_3DP);
            logger.Log("Serialised in {0} bytes, read back as {1}", bytes.Length, back.ToString("F3"));

            var items = new ObservableCollection<string>();
            // NewItems is null for actions that add nothing, which is why 0 is logged then.
            items.CollectionChanged += (sender, e) => logger.Log("Collection {0}: {1} item(s)", e.Action, e.NewItems == null ? 0 : e.NewItems.Count);
            items.AddRange(new[] { "port 1", "port 2" });

            var limits = new Dictionary<RangeF, string> { { new RangeF(0, 5), "low" } };
            // The lookup uses a separate RangeF(0, 5) instance, so it finds the entry only if
            // RangeF compares by value.
            logger.Log("Range 0-5 is {0}", limits[new RangeF(0, 5)]);
        }
    }
}

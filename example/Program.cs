/*
 * Reads a rate, width and height from the command line, prints the target, headroom and
 * writer-limit byte counts from RateControlBudget, and logs the whole run as one EncodeTiming
 * phase.
 */
using System;
using System.Globalization;
using CoreJ2K;
using CoreJ2K.j2k.entropy.encoder;
using static System.FormattableString;

namespace J2k.Example
{
    /// <summary>
    /// Sizes the byte budget of one encode as the encoder does and logs it as a timed phase.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Anything other than exactly three arguments prints usage and returns 1 before any
            // timing or parsing starts.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: J2k.Example RATE WIDTH HEIGHT");
                return 1;
            }

            // The timestamp is taken before parsing, so the logged phase covers parsing and all
            // three budget calls.
            long start = EncodeTiming.Timestamp();
            // Invariant parsing fixes the decimal point, so 0.5 reads the same under any current
            // culture.
            float rate = float.Parse(args[0], CultureInfo.InvariantCulture);
            int width = int.Parse(args[1], CultureInfo.InvariantCulture);
            int height = int.Parse(args[2], CultureInfo.InvariantCulture);

            long target = RateControlBudget.GetTargetBytes(rate, width, height);
            Console.WriteLine(Invariant($"target bytes: {target}"));
            Console.WriteLine(Invariant($"headroom bytes: {RateControlBudget.GetHeadroomBytes(target)}"));
            Console.WriteLine(Invariant($"writer max bytes: {RateControlBudget.GetWriterMaxBytes(rate, width, height)}"));

            // The detail text is formatted invariantly too, so the rate always appears with a
            // period in the log.
            EncodeTiming.LogPhase("rate-budget", start, Invariant($"rate={rate} size={width}x{height}"));
            return 0;
        }
    }
}

// Does the alignment service container's part: loads SADSlugDriver on the physics layer
// (here the stand-in in stubs/, on the cal data file given as argument) and calls it.
using System;
using Agilent.Physics;
using SADCalServiceContainer;

namespace SlugDriverExample
{
    class Program
    {
        static void Main(string[] args)
        {
            // The cal data file path must be the first argument; run with none, args[0] throws
            // IndexOutOfRangeException.
            PhysicsRequestFactory factory = new PhysicsRequestFactory(args[0]);
            SADSlugDriver driver = new SADSlugDriver(factory);
            Console.WriteLine("Model " + driver.ModelNumber + ", firmware " + driver.FWRev + ", serial " + driver.SerialNumber);

            driver.Frequency_MHz = 2500.0;
            driver.Amplitude_dBm = -10.0;
            // Reads the factory, not the driver, so it shows what reached the simulated source:
            // 2500 MHz is expected as 2500000000 Hz.
            Console.WriteLine("Source applied: " + factory.Frequency_Hz + " Hz, " + factory.Amplitude_dBm + " dBm, RF on " + factory.RFOutputOn);

            driver.WriteLatch("CRFS ABUS_ADC_READ_DATA", 49152); // the simulated ADC holds the code of +5 V
            // Must follow the WriteLatch above, because the ABUS read takes its ADC code from that
            // latch and an unwritten latch reads 0.
            Console.WriteLine("ABUS +5VA: " + driver.ReadAbus("+5VA", 1, 0.0, true) + " V");
            Console.WriteLine("Cal CRFS_ALC_DET_OFFSET[1]: " + driver.ReadCal("CRFS_ALC_DET_OFFSET", 1));
            Console.WriteLine("ALC unlevelled " + driver.ALCUnlevelled + ", frequency unlocked " + driver.FreqUnlocked);
            Console.WriteLine("Error queue: " + driver.GetError());
        }
    }
}

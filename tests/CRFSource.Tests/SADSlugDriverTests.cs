/*
 * Checks SADSlugDriver against the in-memory simulated instrument. Each test builds a
 * PhysicsRequestFactory on a private temp copy of caldata.txt and a driver on that factory. It
 * then drives the driver and inspects the factory's latches, cal arrays and applied source state,
 * or sets the factory's status flags and reads them back through the driver. xUnit creates a new
 * instance for every test, so each test gets its own copy, which Dispose deletes afterwards.
 * Storing cal data therefore never changes the shared caldata.txt.
 */
using System;
using System.IO;
using Agilent.Physics;
using Microsoft.Win32;
using SADCalServiceContainer;
using Xunit;

namespace CRFSource.Tests
{
    public class SADSlugDriverTests : IDisposable
    {
        private string m_CalFile = Path.GetTempFileName();
        private PhysicsRequestFactory m_Factory;
        private SADSlugDriver m_Driver;

        public SADSlugDriverTests()
        {
            // caldata.txt must sit in the test output directory, and overwrite is true because
            // GetTempFileName has already created the empty target file.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "caldata.txt"), m_CalFile, true);
            m_Factory = new PhysicsRequestFactory(m_CalFile);
            m_Driver = new SADSlugDriver(m_Factory);
        }

        public void Dispose()
        {
            File.Delete(m_CalFile);
        }

        [Fact]
        public void ConnectAppliesStartUpSettings()
        {
            // Nothing has been set yet, so these values can only come from what constructing the
            // driver sent to the source.
            Assert.Equal(1e9, m_Factory.Frequency_Hz);
            Assert.Equal(0.0, m_Factory.Amplitude_dBm);
            Assert.True(m_Factory.RFOutputOn);
        }

        [Fact]
        public void IdentityComesFromRegistry()
        {
            // The values are written to the real machine registry and removed in finally, but the
            // key itself stays. The driver is built after they are written, so it reads them
            // during construction.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AGILENT\SA"))
            {
                key.SetValue("FirmwareVersion", "A.26.12");
                key.SetValue("ModelName", "N9040B");
                try
                {
                    SADSlugDriver driver = new SADSlugDriver(m_Factory);
                    Assert.Equal("A.26.12", driver.FWRev);
                    Assert.Equal("N9040B", driver.ModelNumber);
                    Assert.Equal("unavailable", driver.SerialNumber);
                }
                finally
                {
                    key.DeleteValue("FirmwareVersion");
                    key.DeleteValue("ModelName");
                }
            }
        }

        [Fact]
        public void ErrorQueueReturnsEachErrorOnceAndClears()
        {
            // File number 999 is not a cal array, so the request reports a result message that the
            // driver queues as an error. The first GetError takes it off the queue, and the second
            // finds it empty.
            m_Driver.SetCalibratedValue(999, 0, 1.0);
            Assert.Contains("999", m_Driver.GetError());
            Assert.Equal("No Errors", m_Driver.GetError());

            m_Driver.SetCalibratedValue(999, 0, 1.0);
            m_Driver.ClearErrorQueue();
            Assert.Equal("No Errors", m_Driver.GetError());
        }

        [Fact]
        public void LatchesReadBackWhatWasWritten()
        {
            // Both the string and the numeric overload land in the same factory latch, keyed by
            // the full name.
            m_Driver.WriteLatch("CRFS TEST_LATCH", "42");
            Assert.Equal(42, m_Driver.ReadLatch("CRFS TEST_LATCH"));
            m_Driver.WriteLatch("CRFS TEST_LATCH", 7);
            Assert.Equal(7, m_Driver.ReadLatch("CRFS TEST_LATCH"));
        }

        [Fact]
        public void AbusReadsScalesAndConfiguresNode()
        {
            m_Driver.WriteLatch("CRFS ABUS_ADC_READ_DATA", 49152); // +5 V
            Assert.Equal(5.0, m_Driver.ReadAbus("ABUS_AMP_BIAS1", 1, 0.0, false), 9);
            // With scaling on, this node maps volts linearly, so 5 V gives -61.728…·5 + 679.012….
            // The check compares to 9 decimal places.
            Assert.Equal(-61.7283950617284 * 5.0 + 679.0123456790124, m_Driver.ReadAbus("ABUS_AMP_BIAS1", 1, 0.0, true), 9);
            // ReadAbus leaves the node selection in the config latch and sets the convert strobe.
            Assert.Equal(0x0045, m_Driver.ReadLatch("CRFS ABUS_CONFIG_ALL"));
            Assert.Equal(1, m_Driver.ReadLatch("CRFS ABUS_ADC_CONVERT_STROBE"));

            Exception e = Assert.Throws<Exception>(() => m_Driver.ReadAbus("ABUS_DET_SYNTH_DBM", 1, 0.0, true));
            Assert.Equal("Unable to scale dBm", e.Message);
        }

        [Fact]
        public void CalDataIsWrittenReadAndStored()
        {
            // WriteCal addresses an array by name and SetCalibratedValue by file number. This test
            // relies on caldata.txt holding CRFS_LO_LEVEL_DAC as file 103.
            m_Driver.WriteCal("CRFS_ALC_DET_OFFSET", 1, 3.5);
            Assert.Equal(3.5, m_Driver.ReadCal("CRFS_ALC_DET_OFFSET", 1));
            m_Driver.SetCalibratedValue(103, 0, -2.25);
            Assert.Equal(-2.25, m_Driver.ReadCal("CRFS_LO_LEVEL_DAC", 0));

            m_Driver.StoreCal();
            // A fresh factory parses the stored file again, so these checks pass only if StoreCal
            // wrote the values to disk.
            SADSlugDriver reloaded = new SADSlugDriver(new PhysicsRequestFactory(m_CalFile));
            Assert.Equal(3.5, reloaded.ReadCal("CRFS_ALC_DET_OFFSET", 1));
            Assert.Equal(-2.25, reloaded.ReadCal("CRFS_LO_LEVEL_DAC", 0));
            Assert.Equal("No Errors", m_Driver.GetError());
        }

        [Fact]
        public void SourceSettingsReachTheSource()
        {
            m_Driver.Frequency_MHz = 2500.0;
            m_Driver.Amplitude_dBm = -10.0;
            // 2500 MHz × 1e6 gives the 2.5e9 Hz that reaches the source.
            Assert.Equal(2.5e9, m_Factory.Frequency_Hz);
            Assert.Equal(-10.0, m_Factory.Amplitude_dBm);

            m_Driver.RFState = false;
            Assert.False(m_Factory.RFOutputOn);
            m_Driver.AttenHoldState = true;
            Assert.True(m_Factory.AttenuatorHoldOn);
        }

        [Fact]
        public void SynthFrequencySetsLO()
        {
            m_Driver.SetSynthFrequency_MHz(4800.0);
            // 4800 MHz arrives as 4.8e9 Hz in the LO frequency, which the stub factory sets only
            // through the LOFixedFreq service command.
            Assert.Equal(4.8e9, m_Factory.LOFrequency_Hz);
        }

        [Fact]
        public void StatusReportsHardwareFlags()
        {
            // The flags are changed after the driver was built, so the driver must query status on
            // each read.
            m_Factory.ALCUnlevelled = true;
            Assert.True(m_Driver.ALCUnlevelled);
            Assert.False(m_Driver.FreqUnlocked);

            m_Factory.ALCUnlevelled = false;
            m_Factory.FreqUnlocked = true;
            Assert.False(m_Driver.ALCUnlevelled);
            Assert.True(m_Driver.FreqUnlocked);
        }
    }
}

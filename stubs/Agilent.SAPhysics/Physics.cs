// Stand-in for the instrument's physics layer (Agilent.Physics): a simulated instrument
// that keeps its latches, cal arrays, status flags and applied source state in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Agilent.Physics
{
    public enum CRFSourceRequestType { ServiceCommand, PropertyGroup1, PropertyGroup2 }
    public enum CRFSourceServiceCommand { FA, TranslateCalData, LOFixedFreq }
    public enum CRFSourceDurationOptions { Dwell }
    public enum CRFSourceTriggerAction { None }
    public enum CRFSourceTriggerArming { None }
    public enum CRFSourceWaveformOptions { Step }
    public enum CRFSourceCommonState { Off, On }
    public enum CRFSourceALCBandwidth { Narrow }
    public enum CRFSourceCompletionCriteria { Resettled }
    public enum CRFSourceRFIO { RFIO_2 }
    public enum TriggerSlope { Positive }
    public enum TriggerOutPolarity { Positive }

    public class PhysicsResultEventArgs : EventArgs
    {
        public string[] ResultInformation = new string[0];
    }

    public class PhysicsRequestFactory
    {
        internal class CalArray
        {
            public string Name;
            public double[] Values;
        }

        internal Dictionary<string, UInt64> Latches = new Dictionary<string, UInt64>();
        internal SortedDictionary<int, CalArray> CalArrays = new SortedDictionary<int, CalArray>();

        // cal file: one array a line, "<file number> <name> <values...>"
        public PhysicsRequestFactory(string calFilePath)
        {
            CalFilePath = calFilePath;
            foreach (string line in File.ReadAllLines(calFilePath))
            {
                string[] fields = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                CalArrays.Add(int.Parse(fields[0], CultureInfo.InvariantCulture), new CalArray
                {
                    Name = fields[1],
                    Values = fields.Skip(2).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()
                });
            }
        }

        public string CalFilePath { get; private set; }

        // status the hardware reports
        public bool ALCUnlevelled { get; set; }
        public bool FreqUnlocked { get; set; }

        // source state that reached the hardware
        public double Frequency_Hz { get; internal set; }
        public double Amplitude_dBm { get; internal set; }
        public bool RFOutputOn { get; internal set; }
        public bool AttenuatorHoldOn { get; internal set; }
        public double LOFrequency_Hz { get; internal set; }

        public object ConstructRequest(string requestName)
        {
            switch (requestName)
            {
                case "CRFSource":
                    return new Agilent.SAPhysics.CRFSource.CRFSourceRequest(this);
                case "AlignmentData":
                    return new Agilent.SAPhysics.AlignmentData.AlignmentDataRequest(this);
                case "PhysicsStatus":
                    return new Agilent.SAPhysics.PhysicsStatus.PhysicsStatusRequest(this);
                default:
                    throw new ArgumentException("Unknown request " + requestName);
            }
        }

        internal Hashtable CalFileMap()
        {
            Hashtable map = new Hashtable();
            foreach (KeyValuePair<int, CalArray> entry in CalArrays)
            {
                map.Add(entry.Value.Name, entry.Key);
            }
            return map;
        }

        internal void StoreCalFile()
        {
            File.WriteAllLines(CalFilePath, CalArrays.Select(entry =>
                entry.Key.ToString(CultureInfo.InvariantCulture) + " " + entry.Value.Name + " " +
                string.Join(" ", entry.Value.Values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
        }
    }
}

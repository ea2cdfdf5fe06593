/*
 * Drives a signal-source module and its calibration store by sending requests built by a physics
 * request factory and waiting for each one to finish. Every operation sets fields on one of three
 * request objects, calls Process, and blocks on a single AutoResetEvent. The shared Completed
 * handler queues any result text as error messages, copies results into fields and then sets the
 * event. The constructor runs a fixed sequence first: a status query, a cal-data translation that
 * fills CalFileMap for WriteCal and ReadCal, and an initial PropertyGroup1 request. The frequency,
 * amplitude and state setters change cached request data and raise a private event whose handler
 * picks the request group and processes the request again.
 */
using System;
using System.Collections;
using Agilent.SAPhysics.CRFSource;
using System.ComponentModel;


namespace SADCalServiceContainer
{
    /// <summary>
    ///  Proto driver..
    /// </summary> 
    public class SADSlugDriver : Component
    {
        CRFSourceRequest m_CRFSourceRequest;
        Agilent.SAPhysics.LatchAccess.LatchAccess m_LatchAccess;
        Agilent.SAPhysics.AlignmentData.AlignmentDataRequest m_AlignmentDataRequest;
        Agilent.SAPhysics.PhysicsStatus.PhysicsStatusRequest m_PhysicsStatusRequest;
        public ABus Abus;
        /// <summary>
        /// The event starts unsignalled. Completed sets it once per completion and each WaitOne
        /// consumes one signal, which pairs every Process call with its own completion before the
        /// next request starts.
        /// </summary>
        System.Threading.AutoResetEvent m_autoreset = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// This map is empty until the TranslateCalData completion copies entries into it in
        /// Completed. WriteCal and ReadCal look cal array names up here to get file numbers.
        /// </summary>
        Hashtable CalFileMap = new Hashtable();

        /// <summary>
        /// The constructor blocks three times on m_autoreset. If any completion never arrives,
        /// construction never returns.
        /// </summary>
        public SADSlugDriver(Agilent.Physics.PhysicsRequestFactory requestFactory)
        {
            //constructor
            m_RequestFactory = requestFactory;

            m_CRFSourceRequest = (CRFSourceRequest)m_RequestFactory.ConstructRequest("CRFSource");
            // All three requests report to the same Completed method, which tells them apart by
            // the type of the event args.
            m_CRFSourceRequest.Complete += EventShim.Create(new CompleteEventHandler(Completed));
            m_AlignmentDataRequest = (Agilent.SAPhysics.AlignmentData.AlignmentDataRequest)m_RequestFactory.ConstructRequest("AlignmentData");
            m_AlignmentDataRequest.Complete += Agilent.SAPhysics.AlignmentData.EventShim.Create(new Agilent.SAPhysics.AlignmentData.CompleteEventHandler(Completed));
            m_PhysicsStatusRequest = (Agilent.SAPhysics.PhysicsStatus.PhysicsStatusRequest)m_RequestFactory.ConstructRequest("PhysicsStatus");
            m_PhysicsStatusRequest.Complete += Agilent.SAPhysics.PhysicsStatus.EventShim.Create(new Agilent.SAPhysics.PhysicsStatus.CompleteEventHandler(Completed));
            m_LatchAccess = new Agilent.SAPhysics.LatchAccess.LatchAccess(m_RequestFactory);
            Abus = new ABus(m_LatchAccess);

            // This overrides the "" initializer, and nothing in this class changes it afterwards.
            m_SerialNumber = "unavailable";
            m_HWRev = "";
            IOSessionTimeOut_ms = 5000;

            // If the registry key or either value is missing, m_FWRev or m_ModelNumber keeps its
            // "" initializer.
            Microsoft.Win32.RegistryKey pkey =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\AGILENT\SA");

            if (pkey != null)
            {
                object pobject = pkey.GetValue("FirmwareVersion");
                if (pobject != null)
                {
                    m_FWRev = pobject.ToString();
                }
                pobject = pkey.GetValue("ModelName");
                if (pobject != null)
                {
                    m_ModelNumber = pobject.ToString();
                }
            }

            // The status query runs first and fills m_CRFSourceALCUnlevelled and
            // m_CRFSourceFreqUnlock before any source request is sent.
            m_PhysicsStatusRequest.Process();
            m_autoreset.WaitOne();

            m_CRFSourceRequest.RequestType = Agilent.Physics.CRFSourceRequestType.ServiceCommand;
            // While this command is the current ServiceCommandItem, Completed copies the returned
            // cal file map into CalFileMap.
            m_CRFSourceRequest.ServiceCommandItem = new ServiceCommandType(Agilent.Physics.CRFSourceServiceCommand.TranslateCalData, null);
            m_CRFSourceRequest.Process();
            m_autoreset.WaitOne();

            // ServiceCommandItem is replaced with m_ServiceCommand here. After that, later source
            // completions no longer match TranslateCalData, so CalFileMap is filled only once.
            m_CRFSourceRequest.RequestType = Agilent.Physics.CRFSourceRequestType.PropertyGroup1;
            m_CRFSourceRequest.ConfigureArbMemory = m_ConfigureArbMemory;
            m_CRFSourceRequest.GlobalControl = m_GlobalControl;
            m_CRFSourceRequest.ListofTimeStepData = m_ListofTimeStepData;
            m_CRFSourceRequest.ServiceCommandItem = m_ServiceCommand;

            // The request fields are filled before the first Process so it carries the defaults:
            // 1000 MHz becomes 1e9 Hz, 0 dBm, RF output on and attenuator hold off.
            UpdateCRFSRequestfields();
            // The setters invoke this event without a null check, so this subscription has to be
            // in place before any setter runs. The constructor finishing guarantees that.
            CRFSourcePropertyUpdated += OnCRFSourcePropertyUpdated;
            m_CRFSourceRequest.Process();

            m_autoreset.WaitOne();
        }

        private System.Collections.Generic.List<TimeStepData> m_ListofTimeStepData = new System.Collections.Generic.List<TimeStepData>();
        private System.Collections.Generic.List<TimeStepData> actualListofTimeStepData = new System.Collections.Generic.List<TimeStepData>();// this is from the on target, not used.
        private GlobalControl m_GlobalControl = new GlobalControl();
        private ConfigureArbMemory m_ConfigureArbMemory = new ConfigureArbMemory();
        private ServiceCommandType m_ServiceCommand = new ServiceCommandType(Agilent.Physics.CRFSourceServiceCommand.FA, new double[1]);
        private TimeStepData m_TimeStepData = new TimeStepData();
        private event PropertyChangedEventHandler CRFSourcePropertyUpdated;
        /// <summary>
        /// Frequency and amplitude changes are sent as PropertyGroup1, and every other property
        /// name as PropertyGroup2. An exception from Process propagates back into the setter's
        /// catch.
        /// </summary>
        private void OnCRFSourcePropertyUpdated(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Frequency_MHz":
                case "Amplitude_dBm":
                    {
                        m_CRFSourceRequest.RequestType = Agilent.Physics.CRFSourceRequestType.PropertyGroup1;
                        break;
                    }
                default:
                    m_CRFSourceRequest.RequestType = Agilent.Physics.CRFSourceRequestType.PropertyGroup2;
                    break;
            }

            m_CRFSourceRequest.Process();
            m_autoreset.WaitOne();

        }

        /// <summary>
        /// Copies the cached frequency, amplitude and state fields into the time-step and
        /// global-control objects, and fixes the remaining settings.
        /// </summary>
        private void UpdateCRFSRequestfields()
        {
            m_TimeStepData.Amplitude = m_Amplitude_dBm;
            // The unit changes from MHz to Hz, so 1000.0 becomes 1e9.
            m_TimeStepData.Frequency = m_Frequency_MHz * 1e6;
            m_TimeStepData.DurationOption = Agilent.Physics.CRFSourceDurationOptions.Dwell;
            m_TimeStepData.SetupTime = 0.0;
            m_TimeStepData.TriggerAction = Agilent.Physics.CRFSourceTriggerAction.None;
            m_TimeStepData.TriggerArming = Agilent.Physics.CRFSourceTriggerArming.None;
            m_TimeStepData.WaveformOption = Agilent.Physics.CRFSourceWaveformOptions.Step;

            // Every call appends another entry to the list. The shown code calls this only from
            // the constructor, so the list holds one entry.
            m_ListofTimeStepData.Add(m_TimeStepData);

            m_GlobalControl.AttenuatorHoldState = m_AttenHoldState ? Agilent.Physics.CRFSourceCommonState.On : Agilent.Physics.CRFSourceCommonState.Off;
            m_GlobalControl.RFOutputState = m_RFState ? Agilent.Physics.CRFSourceCommonState.On : Agilent.Physics.CRFSourceCommonState.Off;
            m_GlobalControl.ALCBW = Agilent.Physics.CRFSourceALCBandwidth.Narrow;
            m_GlobalControl.ALCState = Agilent.Physics.CRFSourceCommonState.Off;
            m_GlobalControl.Criterion4RequestCompletion = Agilent.Physics.CRFSourceCompletionCriteria.Resettled;
            m_GlobalControl.DefaultHeader = "";
            m_GlobalControl.PowerSearchState = Agilent.Physics.CRFSourceCommonState.Off;
            m_GlobalControl.Retrace = false;
            m_GlobalControl.RFBlankingState = Agilent.Physics.CRFSourceCommonState.On;
            m_GlobalControl.RFPath = Agilent.Physics.CRFSourceRFIO.RFIO_2;
            m_GlobalControl.TriggerInSlope = Agilent.Physics.TriggerSlope.Positive;
            m_GlobalControl.TriggerOutDelay = 0.0;
            m_GlobalControl.TriggerOutPolarity = Agilent.Physics.TriggerOutPolarity.Positive;
            m_GlobalControl.TriggerPeriod = 0.0;
            m_GlobalControl.UseDefaultHeader = true;
        }

        private string m_SerialNumber = "";
        public string ModelNumber { get { return m_ModelNumber; } }
        public string SerialNumber { get { return m_SerialNumber; } }
        private string m_ModelNumber = "";
        private string m_FWRev = "";
        public string FWRev { get { return m_FWRev; } }
        private string m_HWRev = "";
        public string HWRev { get { return m_HWRev; } }
        /// <summary>
        /// The value is stored and returned only. The WaitOne calls in this class take no timeout
        /// argument.
        /// </summary>
        public int IOSessionTimeOut_ms
        {
            get { return m_IOSessionTimeOut_ms; }
            set { m_IOSessionTimeOut_ms = value; }
        }
        private int m_IOSessionTimeOut_ms = 5000;
        public void Reset()
        {
        }
        /// <summary>
        /// Completed adds one entry per completion that returns result information, with the
        /// messages joined by newlines.
        /// </summary>
        private System.Collections.Generic.Queue<string> m_Exceptions = new System.Collections.Generic.Queue<string>();

        /// <summary>
        /// Returns messages oldest first. When the queue is empty it returns the fixed text "No
        /// Errors" rather than null.
        /// </summary>
        public string GetError()
        {
            if (m_Exceptions.Count > 0)
            {
                return m_Exceptions.Dequeue();
            }
            else
            {
                return "No Errors";
            }
        }
        public string GetErrorText()
        {
            throw new System.Exception("GetErrorText not implemented");
        }
        public string GetErrorNumber()
        {
            throw new System.Exception("GetErrorNumber not implemented");
        }
        public void ClearErrorQueue()
        {
            m_Exceptions.Clear();
        }

        public void WriteLatch(string latchName, string value)
        {
            // UInt64.Parse throws FormatException on non-numeric text and OverflowException on
            // values such as "-1".
            m_LatchAccess.WriteValue(latchName, UInt64.Parse(value));
        }
        public void WriteLatch(string latchName, int value)
        {
            // In the default unchecked context a negative int wraps around, so -1 is written as
            // 18446744073709551615.
            m_LatchAccess.WriteValue(latchName, (UInt64)value);
        }
        public int ReadLatch(string latchName)
        {
            int value = (int)m_LatchAccess.ReadValue(latchName);
            return value;
        }
        /// <summary>
        /// Only the last sample is returned, and there is a sleep of delayMs truncated to an int
        /// after every read, including the last. For example, 3 samples with 2.7 ms gives three
        /// reads, three 2 ms sleeps and the third reading. With numSamples 0 there is no read and
        /// the result is 0.
        /// </summary>
        public double ReadAbus(string abusName, int numSamples, double delayMs, bool scale)
        {
            double value = 0;
            for (int i = 0; i < numSamples; i++)
            {
                value = Abus.ReadABus(abusName, scale);
                System.Threading.Thread.Sleep((int)delayMs);
            }
            return value;
        }
        public void WriteCal(string calArrayName, int index, double value)
        {
            m_AlignmentDataRequest.Command = Agilent.SAPhysics.AlignmentData.CommandType.SetValue;
            // A name that is not in CalFileMap yields null, and unboxing null to int throws
            // NullReferenceException before any request is sent.
            m_AlignmentDataRequest.FileNumber = (int)CalFileMap[calArrayName];
            m_AlignmentDataRequest.Index = index;
            m_AlignmentDataRequest.InputData = value;
            m_AlignmentDataRequest.Process();
            m_autoreset.WaitOne();
        }

        /// <summary>
        /// This does the same as WriteCal, except the caller supplies the file number directly, so
        /// it does not depend on CalFileMap.
        /// </summary>
        public void SetCalibratedValue(System.Int32 fileID, System.Int32 index, System.Double val)
        {
            m_AlignmentDataRequest.Command = Agilent.SAPhysics.AlignmentData.CommandType.SetValue;
            m_AlignmentDataRequest.FileNumber = fileID;
            m_AlignmentDataRequest.Index = index;
            m_AlignmentDataRequest.InputData = val;
            m_AlignmentDataRequest.Process();
            m_autoreset.WaitOne();
        }
        public void StoreCal()
        {
            // Index and InputData are not set here, so they keep whatever the previous cal call
            // left on the request.
            m_AlignmentDataRequest.Command = Agilent.SAPhysics.AlignmentData.CommandType.StoreToFile;
            m_AlignmentDataRequest.FileNumber = -1;
            m_AlignmentDataRequest.Process();
            m_autoreset.WaitOne();
        }
        public void StoreCalToEeprom()
        {
            throw new System.Exception("Feature not implemented");
        }
        public double ReadCal(string calArrayName, int index)
        {
            m_AlignmentDataRequest.Command = Agilent.SAPhysics.AlignmentData.CommandType.Read;
            m_AlignmentDataRequest.FileNumber = (int)CalFileMap[calArrayName];

            m_AlignmentDataRequest.Index = index;
            m_AlignmentDataRequest.Process();
            m_autoreset.WaitOne();
            // Completed writes m_calValue before it sets the event, so the value returned here
            // belongs to this read.
            return m_calValue;
        }
        public void RestoreCalArray(string calArrayName)
        {
            throw new System.Exception("Feature not implemented");
        }
        public void RefreshCals()
        {
            throw new System.Exception("Feature not implemented");
        }
        public int GetCalArraySize(string calArrayName)
        {
            throw new System.Exception("Feature not implemented");
        }


        //PropertyGroup1 properties..
        public double Frequency_MHz
        {
            get
            {
                return m_Frequency_MHz;
            }
            set
            {
                double oldValue = m_Frequency_MHz;
                // The comparison is exact. Setting the same value sends no request.
                if (value != oldValue)
                {
                    try
                    {
                        m_Frequency_MHz = value;
                        m_TimeStepData.Frequency = m_Frequency_MHz * 1e6;
                        CRFSourcePropertyUpdated(this, new PropertyChangedEventArgs("Frequency_MHz"));
                    }
                    catch
                    {
                        // The exception is swallowed and the setter returns normally, with the
                        // getter reporting the old value. Only this backing field is restored.
                        m_Frequency_MHz = oldValue;
                    }
                }
            }
        }

        public void SetSynthFrequency_MHz(double freq_MHz)
        {
            m_CRFSourceRequest.RequestType = Agilent.Physics.CRFSourceRequestType.ServiceCommand;
            // The frequency is converted from MHz to Hz, so 4000 MHz is sent as 4e9. The request
            // stays in ServiceCommand mode until a setter changes RequestType.
            m_CRFSourceRequest.ServiceCommandItem = new ServiceCommandType(Agilent.Physics.CRFSourceServiceCommand.LOFixedFreq, new double[1] { freq_MHz * 1e6 });
            m_CRFSourceRequest.Process();
            m_autoreset.WaitOne();
        }

        public double Amplitude_dBm
        {
            get
            {
                return m_Amplitude_dBm;
            }
            set
            {
                double oldValue = m_Amplitude_dBm;
                if (value != m_Amplitude_dBm)
                {
                    try
                    {
                        m_Amplitude_dBm = value;
                        m_TimeStepData.Amplitude = m_Amplitude_dBm;
                        CRFSourcePropertyUpdated(this, new PropertyChangedEventArgs("Amplitude_dBm"));
                    }
                    catch
                    {
                        m_Amplitude_dBm = oldValue;//restore original value
                    }
                }
            }
        }

        public bool RFState
        {
            get { return m_RFState; }
            set
            {
                bool oldValue = m_RFState;
                if (value != m_RFState)
                {
                    try
                    {
                        m_RFState = value;
                        m_GlobalControl.RFOutputState = m_RFState ? Agilent.Physics.CRFSourceCommonState.On : Agilent.Physics.CRFSourceCommonState.Off;
                        // This raises "Amplitude_dBm", so an RF state change is sent as
                        // PropertyGroup1.
                        CRFSourcePropertyUpdated(this, new PropertyChangedEventArgs("Amplitude_dBm"));
                    }
                    catch
                    {
                        m_RFState = oldValue;//restore original value
                    }
                }
            }
        }

        public bool AttenHoldState
        {
            get { return m_AttenHoldState; }
            set
            {
                bool oldValue = m_AttenHoldState;
                if (value != m_AttenHoldState)
                {
                    try
                    {
                        m_AttenHoldState = value;
                        m_GlobalControl.AttenuatorHoldState = m_AttenHoldState ? Agilent.Physics.CRFSourceCommonState.On : Agilent.Physics.CRFSourceCommonState.Off;
                        // "AttenHoldState" falls to the handler's default case, so this change is
                        // sent as PropertyGroup2.
                        CRFSourcePropertyUpdated(this, new PropertyChangedEventArgs("AttenHoldState"));
                    }
                    catch
                    {
                        m_AttenHoldState = oldValue;//restore original value
                    }
                }
            }
        }

        public bool ALCUnlevelled //false is leveled
        {
            get
            {
                // Each read of this property costs a full status request and wait. The same
                // applies to FreqUnlocked.
                m_PhysicsStatusRequest.Process();
                m_autoreset.WaitOne();
                return m_CRFSourceALCUnlevelled;
            }
        }

        public bool FreqUnlocked// false is locked
        {
            get
            {
                m_PhysicsStatusRequest.Process();
                m_autoreset.WaitOne();
                return (m_CRFSourceFreqUnlock);
            }
        }

        private double m_Amplitude_dBm;
        private double m_calValue;
        private bool m_CRFSourceALCUnlevelled = false;
        private bool m_CRFSourceFreqUnlock = false;
        private double m_Frequency_MHz = 1000.0;
        private Agilent.Physics.PhysicsRequestFactory m_RequestFactory;
        private bool m_RFState = true;
        private bool m_AttenHoldState;
        /// <summary>
        /// Handles completions for all three requests. It queues result messages, stores results by
        /// event-args type, and finally releases the waiting caller.
        /// </summary>
        private void Completed(object sender, object msvc)
        {
            Agilent.Physics.PhysicsResultEventArgs e = msvc as Agilent.Physics.PhysicsResultEventArgs;
            lock (this)
            {
                if (e.ResultInformation.Length > 0)
                {
                    System.Text.StringBuilder b = new System.Text.StringBuilder();
                    for (int i = 0; i < e.ResultInformation.Length; i++)
                    {
                        b.Append(e.ResultInformation[i].ToString());
                        b.Append(Environment.NewLine);
                    }
                    m_Exceptions.Enqueue(b.ToString());
                }
                // The checks below read the source request's current fields. The caller is blocked
                // on the event during this time, so those fields still describe the request that
                // just completed.
                if (e is Agilent.SAPhysics.CRFSource.CompleteEventArgs)
                {
                    if (m_CRFSourceRequest.RequestType == Agilent.Physics.CRFSourceRequestType.ServiceCommand)
                    {
                        if (m_CRFSourceRequest.ServiceCommandItem.ServiceCommand == Agilent.Physics.CRFSourceServiceCommand.TranslateCalData)
                        {
                            System.Collections.Hashtable MapCalFileToEeprom;
                            Agilent.SAPhysics.CRFSource.CompleteEventArgs etypedSource = e as Agilent.SAPhysics.CRFSource.CompleteEventArgs;
                            MapCalFileToEeprom = etypedSource.CalFileMap;
                            foreach (System.Collections.DictionaryEntry de in MapCalFileToEeprom)
                            {
                                // Hashtable.Add throws ArgumentException on a key already present,
                                // so this copy relies on running only once.
                                CalFileMap.Add(de.Key, de.Value);//key(CalFile, string) is key, value(Eeprom, int) is value
                            }
                        }
                    }
                }
                else if (e is Agilent.SAPhysics.AlignmentData.CompleteEventArgs)
                {
                    m_calValue = ((Agilent.SAPhysics.AlignmentData.CompleteEventArgs)msvc).OutputData;
                }
                else if (e is Agilent.SAPhysics.PhysicsStatus.CompleteEventArgs)
                {
                    m_CRFSourceALCUnlevelled = ((Agilent.SAPhysics.PhysicsStatus.CompleteEventArgs)e).CRFSourceALCUnlevelled;
                    m_CRFSourceFreqUnlock = ((Agilent.SAPhysics.PhysicsStatus.CompleteEventArgs)e).CRFSourceFreqUnlock;
                }
            }
            // The event is set after the lock is released and after all fields are written, so the
            // resumed caller sees the new values.
            m_autoreset.Set();
        }
    }
}

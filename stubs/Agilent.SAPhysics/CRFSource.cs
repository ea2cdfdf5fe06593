// Stand-in for the instrument's physics layer (Agilent.SAPhysics.CRFSource): applies the
// requests to the simulated instrument held by the PhysicsRequestFactory.
using System.Collections;
using System.Collections.Generic;
using Agilent.Physics;

namespace Agilent.SAPhysics.CRFSource
{
    public delegate void CompleteEventHandler(object sender, object msvc);

    public static class EventShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler) { return handler; }
    }

    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        public Hashtable CalFileMap;
    }

    public class ServiceCommandType
    {
        public ServiceCommandType(CRFSourceServiceCommand command, double[] parameters)
        {
            ServiceCommand = command;
            Parameters = parameters;
        }
        public CRFSourceServiceCommand ServiceCommand { get; private set; }
        internal double[] Parameters { get; private set; }
    }

    public class TimeStepData
    {
        public double Amplitude;
        public double Frequency;
        public CRFSourceDurationOptions DurationOption;
        public double SetupTime;
        public CRFSourceTriggerAction TriggerAction;
        public CRFSourceTriggerArming TriggerArming;
        public CRFSourceWaveformOptions WaveformOption;
    }

    public class GlobalControl
    {
        public CRFSourceCommonState AttenuatorHoldState;
        public CRFSourceCommonState RFOutputState;
        public CRFSourceALCBandwidth ALCBW;
        public CRFSourceCommonState ALCState;
        public CRFSourceCompletionCriteria Criterion4RequestCompletion;
        public string DefaultHeader;
        public CRFSourceCommonState PowerSearchState;
        public bool Retrace;
        public CRFSourceCommonState RFBlankingState;
        public CRFSourceRFIO RFPath;
        public TriggerSlope TriggerInSlope;
        public double TriggerOutDelay;
        public TriggerOutPolarity TriggerOutPolarity;
        public double TriggerPeriod;
        public bool UseDefaultHeader;
    }

    public class ConfigureArbMemory
    {
    }

    public class CRFSourceRequest
    {
        private PhysicsRequestFactory m_Factory;
        internal CRFSourceRequest(PhysicsRequestFactory factory) { m_Factory = factory; }

        public event CompleteEventHandler Complete;
        public CRFSourceRequestType RequestType;
        public ServiceCommandType ServiceCommandItem;
        public ConfigureArbMemory ConfigureArbMemory;
        public GlobalControl GlobalControl;
        public List<TimeStepData> ListofTimeStepData;

        public void Process()
        {
            CompleteEventArgs args = new CompleteEventArgs();
            if (RequestType != CRFSourceRequestType.ServiceCommand)
            {
                m_Factory.Frequency_Hz = ListofTimeStepData[0].Frequency;
                m_Factory.Amplitude_dBm = ListofTimeStepData[0].Amplitude;
                m_Factory.RFOutputOn = GlobalControl.RFOutputState == CRFSourceCommonState.On;
                m_Factory.AttenuatorHoldOn = GlobalControl.AttenuatorHoldState == CRFSourceCommonState.On;
            }
            else if (ServiceCommandItem.ServiceCommand == CRFSourceServiceCommand.TranslateCalData)
            {
                args.CalFileMap = m_Factory.CalFileMap();
            }
            else if (ServiceCommandItem.ServiceCommand == CRFSourceServiceCommand.LOFixedFreq)
            {
                m_Factory.LOFrequency_Hz = ServiceCommandItem.Parameters[0];
            }
            if (Complete != null) Complete(this, args);
        }
    }
}

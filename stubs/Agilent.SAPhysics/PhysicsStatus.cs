// Stand-in for the instrument's physics layer (Agilent.SAPhysics.PhysicsStatus): reports the
// status flags of the simulated instrument held by the PhysicsRequestFactory.
using Agilent.Physics;

namespace Agilent.SAPhysics.PhysicsStatus
{
    public delegate void CompleteEventHandler(object sender, object msvc);

    public static class EventShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler) { return handler; }
    }

    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        public bool CRFSourceALCUnlevelled;
        public bool CRFSourceFreqUnlock;
    }

    public class PhysicsStatusRequest
    {
        private PhysicsRequestFactory m_Factory;
        internal PhysicsStatusRequest(PhysicsRequestFactory factory) { m_Factory = factory; }

        public event CompleteEventHandler Complete;

        public void Process()
        {
            CompleteEventArgs args = new CompleteEventArgs();
            args.CRFSourceALCUnlevelled = m_Factory.ALCUnlevelled;
            args.CRFSourceFreqUnlock = m_Factory.FreqUnlocked;
            if (Complete != null) Complete(this, args);
        }
    }
}

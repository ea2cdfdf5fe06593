// Stand-in for the instrument's physics layer (Agilent.SAPhysics.LatchAccess): named hardware
// registers of the simulated instrument, shared by every LatchAccess on the same factory.
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.LatchAccess
{
    public class LatchAccess
    {
        private PhysicsRequestFactory m_Factory;
        public LatchAccess(PhysicsRequestFactory factory) { m_Factory = factory; }

        public void WriteValue(string latchName, UInt64 value)
        {
            m_Factory.Latches[latchName] = value;
        }

        public UInt64 ReadValue(string latchName)
        {
            UInt64 value;
            m_Factory.Latches.TryGetValue(latchName, out value);
            return value;
        }
    }
}

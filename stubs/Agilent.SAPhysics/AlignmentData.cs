// Stand-in for the instrument's physics layer (Agilent.SAPhysics.AlignmentData): reads, sets
// and stores the cal arrays of the simulated instrument held by the PhysicsRequestFactory.
using Agilent.Physics;

namespace Agilent.SAPhysics.AlignmentData
{
    public delegate void CompleteEventHandler(object sender, object msvc);

    public static class EventShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler) { return handler; }
    }

    public enum CommandType { SetValue, Read, StoreToFile }

    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        public double OutputData;
    }

    public class AlignmentDataRequest
    {
        private PhysicsRequestFactory m_Factory;
        internal AlignmentDataRequest(PhysicsRequestFactory factory) { m_Factory = factory; }

        public event CompleteEventHandler Complete;
        public CommandType Command;
        public int FileNumber;
        public int Index;
        public double InputData;

        public void Process()
        {
            CompleteEventArgs args = new CompleteEventArgs();
            PhysicsRequestFactory.CalArray array;
            if (Command == CommandType.StoreToFile)
            {
                m_Factory.StoreCalFile();
            }
            else if (!m_Factory.CalArrays.TryGetValue(FileNumber, out array) || Index < 0 || Index >= array.Values.Length)
            {
                args.ResultInformation = new string[] { "Cal file " + FileNumber + " has no index " + Index };
            }
            else if (Command == CommandType.SetValue)
            {
                array.Values[Index] = InputData;
            }
            else
            {
                args.OutputData = array.Values[Index];
            }
            if (Complete != null) Complete(this, args);
        }
    }
}

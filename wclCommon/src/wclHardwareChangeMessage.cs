using System;

namespace wclCommon
{
    /// <summary>Tells that a device interface arrived or was removed.</summary>
    public class wclHardwareChangeMessage : wclMessage
    {
        private Guid FIntfClass;
        private Guid FDevClass;
        private String FDevName;
        private bool FArrived;

        /// <summary>Creates the message for a device interface.</summary>
        /// <param name="IntfClass">The interface class.</param>
        /// <param name="DevClass">The device class.</param>
        /// <param name="DevName">The device instance ID.</param>
        /// <param name="Arrived"><b>true</b> when the interface arrived, <b>false</b> when it was removed.</param>
        public wclHardwareChangeMessage(Guid IntfClass, Guid DevClass, String DevName, bool Arrived)
        {
            FIntfClass = IntfClass;
            FDevClass = DevClass;
            FDevName = DevName;
            FArrived = Arrived;
        }

        public Guid IntfClass { get { return FIntfClass; } }
        public Guid DevClass { get { return FDevClass; } }
        public String DevName { get { return FDevName; } }
        public bool Arrived { get { return FArrived; } }
    }
}

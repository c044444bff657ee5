// Part of the stand-in for the controller board (see SimulatedDevice.cs): the board's own on-board consumers of
// the touches it senses (such as the draw test module) hear every Y packet that the input file plays.
using System;
using Durian.Interop.TouchScreen;

namespace Durian.Simulation
{
    internal partial class SimulatedDevice
    {
        /// <summary>
        /// Raised on the stand-in's thread for every Y packet batch the board senses, whoever listens on the host.
        /// </summary>
        public event Action<YPacket[]> YPacketsSensed;

        public void OnYPacketsSensed(YPacket[] packets)
        {
            Action<YPacket[]> handler = YPacketsSensed;
            if (handler != null)
                handler(packets);
        }
    }
}

using System;
using System.IO;
using BlackBox.Core.Services;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core
{
    /// <summary>
    /// Receives the error reports of the device library's on-board algorithms (their exception callback) and
    /// writes each one into the unit's package as DurianError.txt (DurianError_01.txt, ... for later ones).
    /// </summary>
    public class DurianErrorHandler
    {
        private readonly IPackageService packageService;

        public DurianErrorHandler(IPackageService packageService)
        {
            this.packageService = packageService;
        }

        public void OnDurianError(uint deviceId, uint error, DurianParam[] errorBuffer, uint errorBufferSize)
        {
            IPackagePart part = packageService.CreateAndIncrement("DurianError", "txt", "text/plain");
            using (StreamWriter writer = new StreamWriter(part.GetStream()))
            {
                writer.Write("Device {0}: error {1}{2}", deviceId, error, TaskCommon.CreateErrorCode(errorBuffer, errorBufferSize));
            }
        }
    }
}

// Stand-in for the CIU driver and the CIU: the CIU at address A is the folder ciu/A under the
// current directory. Nothing opens a network connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Creates and removes the connections to CIUs.
    /// </summary>
    public interface ICIUDriver : IDisposable
    {
        CIUDevice CreateInstance(IPAddress ipAddress);
        void RemoveInstance(CIUDevice device);
    }

    /// <summary>
    /// Keeps the CIUs it has connected to until they are removed.
    /// </summary>
    public class CIUDriver : ICIUDriver
    {
        private readonly List<CIUDevice> instances = new List<CIUDevice>();

        public CIUDriver(String clientName)
        {
        }

        /// <summary>
        /// Connects to the CIU at ipAddress. Throws CIUException when it can't be reached, that
        /// is when there is no folder ciu/[ipAddress].
        /// </summary>
        public CIUDevice CreateInstance(IPAddress ipAddress)
        {
            var folder = Path.Combine("ciu", ipAddress.ToString());
            if (!Directory.Exists(folder))
            {
                throw new CIUException(String.Format("Failed to connect to CIU {0}: no folder {1}", ipAddress, Path.GetFullPath(folder)));
            }
            var device = new CIUDevice(folder);
            instances.Add(device);
            return device;
        }

        public void RemoveInstance(CIUDevice device)
        {
            instances.Remove(device);
        }

        public void Dispose()
        {
            instances.Clear();
        }
    }

    /// <summary>
    /// A CIU failure, such as a CIU that can't be reached.
    /// </summary>
    public class CIUException : Exception
    {
        public CIUException(String message) : base(message)
        {
        }
    }

    /// <summary>
    /// A failure to flash firmware, such as a firmware file that does not exist.
    /// </summary>
    public class FlashException : Exception
    {
        public FlashException(String message) : base(message)
        {
        }
    }
}

// Stand-in for the Nikon SDK wrapper's NikonManager: instead of loading the native MD3 module and watching
// USB, it finds the module file and reports one simulated camera. See README.
using System;
using System.IO;
using System.Threading;

namespace Nikon
{
    public class NikonManager : NikonObject
    {
        private readonly NikonDevice device = new NikonDevice("Nikon D750 (simulated)", 1U);
        private volatile bool shutDown;

        public NikonManager(string moduleName)
        {
            // The module is looked up the way the native loader would: by name, from the current directory.
            if (!File.Exists(moduleName))
            {
                throw new FileNotFoundException("Nikon SDK module could not be loaded.", moduleName);
            }

            // The SDK reports an attached camera from its own thread, shortly after start.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(100);
                var handler = DeviceAdded;
                if (!shutDown && handler != null)
                {
                    handler(this, device);
                }
            });
        }

        public event DeviceAddedDelegate DeviceAdded;
        public event DeviceRemovedDelegate DeviceRemoved;

        public uint DeviceCount { get { return shutDown ? 0U : 1U; } }

        public NikonDevice GetDeviceByIndex(uint index)
        {
            if (shutDown || index != 0U)
            {
                throw new IndexOutOfRangeException("No Nikon device at index " + index + ".");
            }

            return device;
        }

        public void Shutdown()
        {
            shutDown = true;
            device.LiveViewEnabled = false;
            var handler = DeviceRemoved;
            if (handler != null)
            {
                handler(this, device);
            }
        }
    }
}

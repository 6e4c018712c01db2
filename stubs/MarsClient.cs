// Stand-in for NovaStar's Nova.LCT.Message.Client (the Mars client) and, as MarsServerProvider,
// for the Mars service with the controllers (sending cards) on the PC's ports: a plain in-process
// service, not MarsServerProvider.exe. Each plugged controller keeps the bytes written to it by
// address; sender, port and card indices are not told apart (one memory per controller).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nova.IO.Port;
using Nova.Message.Common;

namespace Nova.LCT.Message.Client
{
    public class EquipmentInfo
    {
        public string SenderName { get; set; }

        public int ModuleID { get; set; }

        public string FirstSenderSN { get; set; }

        public int MaxCommuPackageSize { get; set; }

        public int EquipTypeCount { get; set; }
    }

    public class ConnectEquipmentEventArgs : EventArgs
    {
        public string PortName { get; set; }
    }

    public class NotifyRegisterErrorEventArgs : EventArgs
    {
        public string ErrInfo { get; set; }
    }

    public class CompletePackageRequestEventArgs : EventArgs
    {
        public PackageBase Request { get; set; }
    }

    /// <summary>
    /// A request to the memory of the controller on a port, at (addrHigh &lt;&lt; 16) | addrLow.
    /// </summary>
    public abstract class PackageRequest : PackageBase
    {
        protected PackageRequest(string portName, ushort addrHigh, ushort addrLow, int length,
            EventHandler<CompletePackageRequestEventArgs> completed)
        {
            PortName = portName;
            Address = ((uint)addrHigh << 16) | addrLow;
            Length = length;
            Completed = completed;
        }

        public string PortName { get; private set; }

        public uint Address { get; private set; }

        public int Length { get; private set; }

        internal EventHandler<CompletePackageRequestEventArgs> Completed { get; private set; }
    }

    public class PackageRequestWriteData : PackageRequest
    {
        public PackageRequestWriteData(string portName, byte destination, byte senderIndex, byte deviceType, byte portIndex,
            ushort cardIndex, ushort addrHigh, ushort addrLow, int reserved, int timeout, string tag, bool broadcast,
            byte[] data, int dataLength, object userToken, EventHandler<CompletePackageRequestEventArgs> completed)
            : base(portName, addrHigh, addrLow, dataLength, completed)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }

    public class PackageRequestReadData : PackageRequest
    {
        public PackageRequestReadData(string portName, byte destination, byte senderIndex, byte deviceType, byte portIndex,
            ushort cardIndex, ushort addrHigh, ushort addrLow, int reserved, int timeout, string tag, int readLength,
            object userToken, EventHandler<CompletePackageRequestEventArgs> completed)
            : base(portName, addrHigh, addrLow, readLength, completed)
        {
        }

        public byte[] Data { get; set; }
    }

    public class PackageRequestReadFile : PackageRequest
    {
        public PackageRequestReadFile(string portName, byte destination, byte senderIndex, byte deviceType, byte portIndex,
            ushort cardIndex, ushort addrHigh, ushort addrLow, int reserved, int timeout, string tag, int readLength,
            string fileNameWithPath, object userToken, EventHandler<CompletePackageRequestEventArgs> completed)
            : base(portName, addrHigh, addrLow, readLength, completed)
        {
            FileNameWithPath = fileNameWithPath;
        }

        public string FileNameWithPath { get; private set; }
    }

    /// <summary>
    /// The client of the Mars service: the connected controllers and the requests to them.
    /// </summary>
    public class LCTServerMessageProxy
    {
        public event EventHandler<ConnectEquipmentEventArgs> CompleteConnectEquipment;

        public event EventHandler<NotifyRegisterErrorEventArgs> NotifyRegisterErrEvent;

        public event EventHandler CompleteConnectAllController;

        public event EventHandler EquipmentChangeEvent;

        public int HandshakeServerProviderInterval { get; set; }

        /// <summary>
        /// Port name to the controller connected on it, as the service has them.
        /// </summary>
        public Dictionary<string, EquipmentInfo> EquipmentTable
        {
            get { return MarsServerProvider.GetEquipmentTable(); }
        }

        /// <summary>
        /// The service runs in this process: there is no channel to open.
        /// </summary>
        public void Initalize()
        {
        }

        public bool Register(string clientId, out string errMsg)
        {
            errMsg = string.Empty;
            MarsServerProvider.Register(this);
            return true;
        }

        public void UnRegister()
        {
            MarsServerProvider.UnRegister(this);
        }

        public bool ConnectController()
        {
            return MarsServerProvider.ConnectAll();
        }

        public bool ConnectController(string port)
        {
            return MarsServerProvider.Connect(port);
        }

        public bool SetAutoConnectSwitch(bool isOpen)
        {
            MarsServerProvider.AutoConnect = isOpen;
            return true;
        }

        public bool SendRequestWriteData(PackageRequestWriteData request)
        {
            return Complete(request, MarsServerProvider.Write(request.PortName, request.Address, request.Data, request.Length));
        }

        public bool SendRequestReadData(PackageRequestReadData request)
        {
            request.Data = MarsServerProvider.Read(request.PortName, request.Address, request.Length);
            return Complete(request, request.Data != null);
        }

        public bool SendRequestReadFile(PackageRequestReadFile request)
        {
            byte[] data = MarsServerProvider.Read(request.PortName, request.Address, request.Length);
            if (data != null)
            {
                File.WriteAllBytes(request.FileNameWithPath, data);
            }
            return Complete(request, data != null);
        }

        private bool Complete(PackageRequest request, bool suc)
        {
            request.PackResult = PackageResults.Ok;
            request.CommResult = suc ? CommResults.Suc : CommResults.Failed;
            request.AckCode = 0;
            request.Completed?.Invoke(this, new CompletePackageRequestEventArgs() { Request = request });
            return true;
        }

        internal void OnEquipmentConnected(string port)
        {
            CompleteConnectEquipment?.Invoke(this, new ConnectEquipmentEventArgs() { PortName = port });
        }

        internal void OnAllControllersConnected()
        {
            CompleteConnectAllController?.Invoke(this, EventArgs.Empty);
        }

        internal void OnEquipmentChanged()
        {
            EquipmentChangeEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The Mars service and the controllers plugged into the PC's ports.
    /// </summary>
    public static class MarsServerProvider
    {
        private class Controller
        {
            public EquipmentInfo Info;
            public Dictionary<uint, byte> Memory = new Dictionary<uint, byte>();
        }

        private static readonly object sync = new object();
        private static readonly Dictionary<string, Controller> plugged = new Dictionary<string, Controller>();
        private static readonly Dictionary<string, EquipmentInfo> connected = new Dictionary<string, EquipmentInfo>();
        private static readonly List<LCTServerMessageProxy> clients = new List<LCTServerMessageProxy>();

        /// <summary>
        /// While on, a controller plugged in is connected at once.
        /// </summary>
        public static bool AutoConnect { get; set; }

        /// <summary>
        /// A controller is plugged into the port.
        /// </summary>
        public static void Plug(string portName, EquipmentInfo info)
        {
            lock (sync)
            {
                plugged[portName] = new Controller() { Info = info };
            }
            if (AutoConnect)
            {
                Connect(portName);
            }
        }

        /// <summary>
        /// The controller is pulled out of the port.
        /// </summary>
        public static void Unplug(string portName)
        {
            bool wasConnected;
            lock (sync)
            {
                plugged.Remove(portName);
                wasConnected = connected.Remove(portName);
            }
            if (wasConnected)
            {
                Notify(c => c.OnEquipmentChanged());
            }
        }

        internal static Dictionary<string, EquipmentInfo> GetEquipmentTable()
        {
            lock (sync)
            {
                return new Dictionary<string, EquipmentInfo>(connected);
            }
        }

        internal static void Register(LCTServerMessageProxy client)
        {
            lock (sync)
            {
                if (!clients.Contains(client))
                {
                    clients.Add(client);
                }
            }
        }

        internal static void UnRegister(LCTServerMessageProxy client)
        {
            lock (sync)
            {
                clients.Remove(client);
            }
        }

        internal static bool Connect(string port)
        {
            lock (sync)
            {
                Controller controller;
                if (port == null || !plugged.TryGetValue(port, out controller))
                {
                    return false;
                }
                connected[port] = controller.Info;
            }
            Notify(c => c.OnEquipmentConnected(port));
            Notify(c => c.OnEquipmentChanged());
            return true;
        }

        internal static bool ConnectAll()
        {
            lock (sync)
            {
                foreach (KeyValuePair<string, Controller> kw in plugged)
                {
                    connected[kw.Key] = kw.Value.Info;
                }
            }
            Notify(c => c.OnEquipmentChanged());
            Notify(c => c.OnAllControllersConnected());
            return true;
        }

        internal static bool Write(string port, uint address, byte[] data, int length)
        {
            lock (sync)
            {
                Controller controller = Find(port);
                if (controller == null)
                {
                    return false;
                }
                for (int i = 0; i < length; i++)
                {
                    controller.Memory[address + (uint)i] = data[i];
                }
                return true;
            }
        }

        /// <summary>
        /// The bytes at the address, 0 where nothing was written; null when no controller is connected on the port.
        /// </summary>
        internal static byte[] Read(string port, uint address, int length)
        {
            lock (sync)
            {
                Controller controller = Find(port);
                if (controller == null)
                {
                    return null;
                }
                byte[] data = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    controller.Memory.TryGetValue(address + (uint)i, out data[i]);
                }
                return data;
            }
        }

        private static Controller Find(string port)
        {
            Controller controller;
            return port != null && connected.ContainsKey(port) && plugged.TryGetValue(port, out controller) ? controller : null;
        }

        private static void Notify(Action<LCTServerMessageProxy> raise)
        {
            List<LCTServerMessageProxy> receivers;
            lock (sync)
            {
                receivers = clients.ToList();
            }
            receivers.ForEach(raise);
        }
    }
}

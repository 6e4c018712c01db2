/*
 * Declares how callers talk to the Mars service: reset or connect the proxy, read or write raw
 * bytes at an address on a named equipment with optional port, card, timeout and tag settings,
 * then close it.
 */
using System.Collections.Generic;
using SI.MarsProxy.Mode;

namespace SI.MarsProxy.Mars
{
    /// <summary>
    /// 与Mars服务通讯的Proxy接口;
    /// </summary>
    public interface ILCTProxy
    {
        /// <summary>
        /// Nullable, so null may be reported beside true and false.
        /// </summary>
        bool? IsOnline { get; }

        List<Equipment> Equipments { get; set; }

        bool ResetProxy();

        bool ConnectController();

        bool WriteData(byte[] data, uint address, string equipment, byte senderId = 0, byte portNum = 0, ushort cardIndex = 0,
            int timeout = 10000, string tag = "", byte deviceType = 1);

        bool ReadData(out byte[] data, uint address, int readLength, string equipment, byte portNum = 0, ushort cardIndex = 0,
            int timeout = 5000, string tag = "", byte senderIndex = 0);

        bool Close();
    }
}

// Stand-in for the CANalyst-II USB-CAN adapter and its Net.Core wrapper (a device and outside
// code that are not here), written from its caller, CCSCanBusTest. It finds one adapter, and
// carries CAN frames to and from the board stand-in as UDP datagrams on 127.0.0.1: it listens on
// port 25001 and sends to port 25002. Datagram: CAN ID (4 bytes, little-endian), ExternFlag,
// RemoteFlag, DataLen, then DataLen data bytes.
using System;
using System.Net;
using System.Net.Sockets;

namespace Net.Core.Communication.CAN.CANalyst2
{
    public struct BoardInfo1
    {
    }

    public struct CanFrame
    {
        public uint ID;
        public byte ExternFlag;
        public byte RemoteFlag;
        public byte DataLen;
        public byte[] Data;
    }

    public enum FilterType
    {
        Extend,
    }

    public enum ModeType
    {
        Normal,
    }

    public struct CanInit
    {
        public uint AcceptCode;
        public uint AcceptMask;
        public byte Timing0;
        public byte Timing1;
        public FilterType FilterType;
        public ModeType ModeType;
    }

    public class BaudRate
    {
        public static readonly BaudRate _500K = new BaudRate(0x00, 0x1C);

        public byte BTR0 { get; private set; }
        public byte BTR1 { get; private set; }

        private BaudRate(byte btr0, byte btr1)
        {
            BTR0 = btr0;
            BTR1 = btr1;
        }
    }

    /// <summary>
    /// Every call returns 1 on success and 0 on failure, as the adapter's library does;
    /// VCI_Receive and VCI_Transmit return the number of frames.
    /// </summary>
    public static class ControlCANx86
    {
        private static readonly IPEndPoint AdapterEndPoint = new IPEndPoint(IPAddress.Loopback, 25001);
        private static readonly IPEndPoint BoardEndPoint = new IPEndPoint(IPAddress.Loopback, 25002);

        private static UdpClient _link;

        public static uint VCI_FindUsbDevice(ref BoardInfo1 boardInfo)
        {
            return 1;
        }

        public static uint VCI_OpenDevice(uint deviceType, uint deviceIndex, uint reserved)
        {
            try
            {
                _link = new UdpClient(AdapterEndPoint);
                return 1;
            }
            catch (SocketException)
            {
                return 0;
            }
        }

        public static uint VCI_InitCAN(uint deviceType, uint deviceIndex, uint canIndex, ref CanInit config)
        {
            return _link != null ? 1u : 0u;
        }

        public static uint VCI_StartCAN(uint deviceType, uint deviceIndex, uint canIndex)
        {
            return _link != null ? 1u : 0u;
        }

        public static uint VCI_CloseDevice(uint deviceType, uint deviceIndex)
        {
            if (_link == null) return 0;
            _link.Close();
            _link = null;
            return 1;
        }

        /// <summary>
        /// Fills frames with what has arrived, waiting up to waitTime ms for the first one.
        /// </summary>
        public static uint VCI_Receive(uint deviceType, uint deviceIndex, uint canIndex, CanFrame[] frames, uint length, int waitTime)
        {
            if (_link == null) return 0;
            uint count = 0;
            while (count < length && _link.Client.Poll(count == 0 ? waitTime * 1000 : 0, SelectMode.SelectRead))
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var datagram = _link.Receive(ref remote);
                var frame = new CanFrame();
                frame.ID = BitConverter.ToUInt32(datagram, 0);
                frame.ExternFlag = datagram[4];
                frame.RemoteFlag = datagram[5];
                frame.DataLen = datagram[6];
                frame.Data = new byte[8];
                Array.Copy(datagram, 7, frame.Data, 0, frame.DataLen);
                frames[count++] = frame;
            }
            return count;
        }

        public static uint VCI_Transmit(uint deviceType, uint deviceIndex, uint canIndex, ref CanFrame frame, uint length)
        {
            if (_link == null) return 0;
            var datagram = new byte[7 + frame.DataLen];
            BitConverter.GetBytes(frame.ID).CopyTo(datagram, 0);
            datagram[4] = frame.ExternFlag;
            datagram[5] = frame.RemoteFlag;
            datagram[6] = frame.DataLen;
            Array.Copy(frame.Data, 0, datagram, 7, frame.DataLen);
            _link.Send(datagram, datagram.Length, BoardEndPoint);
            return 1;
        }
    }
}

// Stand-in for the WinUsbNet library and the USB device: not the real library. It holds only the
// members that UsbDeviceIXTANIX calls, plus Attach and Blocks to plug in a simulated device. Pipe 1
// of that device keeps 64-byte programming blocks: a packet with a good checksum is stored under its
// id (byte 0), any other packet asks for the block with that id, which the next Read returns.
using System;
using System.Collections.Generic;
using System.IO;

namespace WinUsbNet
{
    public class WinUsbManager : IDisposable
    {
        private static Dictionary<Guid, List<UsbDevice>> mAttached = new Dictionary<Guid, List<UsbDevice>>();

        public List<UsbDevice> UsbDevices { get; }

        public WinUsbManager(Guid guid)
        {
            // Los equipos conectados para este guid
            mAttached.TryGetValue(guid, out List<UsbDevice> found);
            UsbDevices = new List<UsbDevice>(found ?? new List<UsbDevice>());
        }

        // Conectar un equipo simulado: lo encuentra cada nuevo WinUsbManager de ese guid
        public static void Attach(Guid guid, UsbDevice device)
        {
            if (!mAttached.ContainsKey(guid))
            {
                mAttached[guid] = new List<UsbDevice>();
            }
            mAttached[guid].Add(device);
        }

        public void Dispose()
        {
            UsbDevices.Clear();
        }
    }

    public class UsbDevice
    {
        // Memoria de bloques de programacion del equipo, por id de bloque
        public Dictionary<byte, byte[]> Blocks { get; } = new Dictionary<byte, byte[]>();

        // Sólo existe el pipe 1; los demás quedan a null
        public PipeStream[] PipeStreams { get; } = new PipeStream[2];

        internal bool mOpen;

        public UsbDevice()
        {
            PipeStreams[1] = new PipeStream(this, 1);
        }

        public void Open()
        {
            mOpen = true;
        }

        public void Close()
        {
            mOpen = false;
        }
    }

    public class PipeStream
    {
        private UsbDevice mDevice;
        private byte[] mReply;

        public byte PipeId { get; }

        internal PipeStream(UsbDevice device, byte pipeId)
        {
            mDevice = device;
            PipeId = pipeId;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            byte[] packet = new byte[64];
            Array.Copy(buffer, offset, packet, 0, count);

            if (Checksum(packet) == packet[63])
            {
                // Bloque escrito: se guarda bajo su id
                mDevice.Blocks[packet[0]] = packet;
                mReply = null;
            }
            else
            {
                // Petición de lectura: la respuesta es el bloque guardado, si lo hay
                mDevice.Blocks.TryGetValue(packet[0], out mReply);
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            if (mReply == null)
            {
                throw new IOException("The device did not reply.");
            }

            byte[] reply = new byte[64];
            Array.Copy(mReply, reply, Math.Min(mReply.Length, 64));
            reply[63] = Checksum(reply);
            mReply = null;

            Array.Copy(reply, 0, buffer, offset, count);
            return count;
        }

        private void CheckOpen()
        {
            if (!mDevice.mOpen)
            {
                throw new IOException("The device is closed.");
            }
        }

        // Suma de los bytes 0 a 61, modulo 256
        private static byte Checksum(byte[] packet)
        {
            byte checksum = 0x00;
            for (int i = 0; i < 62; i++)
            {
                checksum = (byte)(checksum + packet[i]);
            }
            return checksum;
        }
    }
}

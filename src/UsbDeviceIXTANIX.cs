/*
 * Exchanges fixed 64-byte packets with a USB device through WinUsbNet. Connect opens the first
 * device found for the stored GUID and keeps the pipe at index 1. ReadPacket and WritePacket use
 * that pipe, and each holds a shared mutex so that one call's write and read are not interleaved
 * with another call's. Each packet carries its id in byte 0 and an 8-bit additive checksum in its
 * last byte. ReadDeviceID requests packet 53 and copies the identification fields from the reply.
 * Setup or DefaultSetup must set the GUID before Connect uses it.
 */
using System;
using System.Threading;
using WinUsbNet;

namespace IXTANIX.Communication.WinUsb
{
    public class UsbDeviceIXTANIX : DeviceIXTANIX
    {
        /// <summary>
        /// Size of every packet sent and read; any buffer passed to these methods needs at least
        /// this many bytes.
        /// </summary>
        public const byte MAX_BUFFER_SIZE = 64;

        public class NoUsbDeviceException : Exception
        {
            public NoUsbDeviceException() : base() { }
        }

        public class UnableToReadException : Exception
        {
            public UnableToReadException() : base() { }
        }

        private Guid guid;
        private WinUsbManager mWinUsb;
        private UsbDevice mDevice;
        private PipeStream mPipe;
        /// <summary>
        /// Held for each single write or write-then-read exchange, so concurrent callers cannot mix
        /// their packets on the pipe.
        /// </summary>
        private Mutex mReadWriteMutex = new Mutex();

        public UsbDeviceIXTANIX()
        {
            Mode = ConnectionMode.USB;
        }

        ~UsbDeviceIXTANIX()
        {
            Disconnect();
            Mode = ConnectionMode.NONE;
        }

        public void Setup(Guid newGuid)
        {
            this.guid = newGuid;
        }
        public override void DefaultSetup()
        {
            guid = new Guid("42ca71ec-ce1c-44c2-82de-87d8d8ff6c1e");
        }

        /// <summary>
        /// Any earlier manager is disposed before a new one enumerates devices for the current
        /// GUID. With no device, NoUsbDeviceException is thrown; otherwise the first device is
        /// opened, and mPipe is set only when the pipe at index 1 reports id 1.
        /// </summary>
        protected override void Connect()
        {
            if (mWinUsb != null)
            {
                mWinUsb.Dispose();
            }

            mWinUsb = new WinUsbManager(guid);
            if (mWinUsb.UsbDevices.Count != 0)
            {
                // Abrimos el USB
                mDevice = (UsbDevice)mWinUsb.UsbDevices[0];
                mDevice.Open();

                // Grabamos los Pipes
                if (mDevice.PipeStreams[1] != null)
                {
                    if (mDevice.PipeStreams[1].PipeId == 1)
                    {
                        mPipe = mDevice.PipeStreams[1];
                    }

                    return;
                }
            }
            else
            {
                throw new NoUsbDeviceException();
            }
        }

        protected override void Disconnect()
        {
            if (mDevice != null)
            {
                mDevice.Close();
            }
            if (mWinUsb != null)
            {
                mWinUsb.Dispose();
            }
        }

        //Inicializar los buffers
        public void InitBuffer(byte[] buffer)
        {
            // Fills the first 64 bytes with 0xFF so the unused bytes of an outgoing packet have a
            // known value.
            for (int i = 0; i < MAX_BUFFER_SIZE; i++)
            {
                buffer[i] = 0xFF;
            }
        }


        //Algoritmo de Suma de comprobación (checksum)
        private void AddCHKSUM(byte[] buffer)
        {
            // Sums bytes 0 through 61 modulo 256 and stores the result in byte 63. For example, id
            // 53 followed by 61 bytes of 0xFF gives (53 + 61*255) mod 256 = 248.
            byte checksum = 0x00;

            for (int i = 0; i < MAX_BUFFER_SIZE - 2; i++)
            {
                checksum = (byte)(checksum + buffer[i]); // sumando parte de arriba con abajo
            }

            buffer[MAX_BUFFER_SIZE - 1] = checksum;
        }

        /// <summary>
        /// Recomputes the same sum over bytes 0 through 61 and compares it with byte 63.
        /// </summary>
        private bool CheckCHKSUM(byte[] buffer)
        {
            byte checksum = 0x00;

            for (int i = 0; i < MAX_BUFFER_SIZE - 2; i++)
                checksum = (byte)(checksum + buffer[i]); // sumando parte de arriba con abajo

            if (checksum == buffer[MAX_BUFFER_SIZE - 1])
                return true;
            else
                return false;
        }

        protected override void ReadDeviceID()
        {
            try
            {
                // The reply must echo 53 in byte 0. Any failure here, including a bad checksum or
                // a wrong id, surfaces as UnableToReadException.
                byte[] buf = this.ReadPacket(53);
                if (CheckCHKSUM(buf))
                {
                    if (buf[0] == 53)
                    {
                        DeviceID.IDEquipo = buf[1];
                        DeviceID.VersionDatos = buf[2];
                        DeviceID.VersionBase = buf[3];
                        DeviceID.VersionLCD = buf[4];
                        // The serial number is little-endian, with byte 5 low and byte 6 high, so
                        // 0x34 and 0x12 give 0x1234.
                        DeviceID.NumeroSerie = (UInt16)((buf[6] << 8) | buf[5]);
                        DeviceID.AcabadoEquipo = buf[7];
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    throw new Exception();
                }
            }
            catch
            {
                throw new UnableToReadException();
            }
        }

        //Leer bloque programacion
        public byte[] ReadPacket(byte packet_id)
        {
            // The request is the id in byte 0 and 0xFF everywhere else, with no checksum added.
            // The reply is read back into the same buffer.
            byte[] buf = new byte[MAX_BUFFER_SIZE];
            mReadWriteMutex.WaitOne();
            try
            {
                // Inicializar buffer
                InitBuffer(buf);

                // Introducir id_bloque ( pasar a buff )
                buf[0] = packet_id;

                // Escribir en el USB (buffer operativo de 64 bytes) 
                mPipe.Write(buf, 0, MAX_BUFFER_SIZE);


                // Leer del USB
                mPipe.Read(buf, 0, MAX_BUFFER_SIZE);

                // Comprobar chksum de lo leido en el buffer
                if (!CheckCHKSUM(buf))
                {
                    throw new UnableToReadException();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Released in finally so a failing write or read does not leave later callers
                // blocked on the mutex.
                mReadWriteMutex.ReleaseMutex();
            }
            return buf;
        }

        /// <summary>
        /// Overwrites byte 0 and byte 63 of the caller's array in place, then sends all 64 bytes.
        /// </summary>
        public void WritePacket(byte packet_id, byte[] buffer)
        {
            mReadWriteMutex.WaitOne();
            try
            {
                // Introducir id_bloque ( pasar a buff )
                buffer[0] = packet_id;

                AddCHKSUM(buffer);

                // Escribir en el USB (buffer operativo de 64 bytes) 
                mPipe.Write(buffer, 0, MAX_BUFFER_SIZE);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                mReadWriteMutex.ReleaseMutex();
            }
        }
    }
}

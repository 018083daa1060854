/*
 * Base class for a device connection. Open runs the subclass's Connect and then ReadDeviceID,
 * which fills the one DeviceID object in place, and Close only calls Disconnect. Mode is set only
 * by subclasses.
 */
using System;

namespace IXTANIX.Communication
{
    public enum ConnectionMode
    {
        NONE,
        USB
    }

    // Identidad del equipo, leida del bloque 53
    public class DeviceIdentification
    {
        public byte IDEquipo;
        public byte VersionDatos;
        public byte VersionBase;
        public byte VersionLCD;
        public UInt16 NumeroSerie;
        public byte AcabadoEquipo;
    }

    public abstract class DeviceIXTANIX
    {
        public ConnectionMode Mode { get; protected set; }

        public DeviceIdentification DeviceID { get; } = new DeviceIdentification();

        public abstract void DefaultSetup();

        protected abstract void Connect();

        protected abstract void Disconnect();

        protected abstract void ReadDeviceID();

        // Abrir la conexion y leer la identidad del equipo
        public void Open()
        {
            // The identity is read only after Connect returns without throwing.
            Connect();
            ReadDeviceID();
        }

        public void Close()
        {
            Disconnect();
        }
    }
}

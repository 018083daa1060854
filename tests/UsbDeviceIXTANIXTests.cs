/*
 * Tests UsbDeviceIXTANIX against the simulated WinUsbNet device: Plug attaches a device with a
 * chosen identity block and points Setup at its guid, and each test checks Open, a block round
 * trip or a failure case.
 */
using System;
using System.IO;
using IXTANIX.Communication.WinUsb;
using WinUsbNet;
using Xunit;

public class UsbDeviceIXTANIXTests
{
    // Conecta un equipo simulado con este bloque de identidad bajo un guid propio
    private static UsbDeviceIXTANIX Plug(byte[] identidad)
    {
        // A new guid on each call keeps the tests apart, since attached devices sit in a static
        // list that every WinUsbManager shares.
        Guid guid = Guid.NewGuid();
        UsbDevice equipo = new UsbDevice();
        equipo.Blocks[53] = identidad;
        WinUsbManager.Attach(guid, equipo);

        UsbDeviceIXTANIX usb = new UsbDeviceIXTANIX();
        usb.Setup(guid);
        return usb;
    }

    [Fact]
    public void OpenReadsIdentity()
    {
        UsbDeviceIXTANIX usb = Plug(new byte[] { 53, 7, 2, 3, 4, 0x34, 0x12, 1 });
        usb.Open();
        Assert.Equal(7, usb.DeviceID.IDEquipo);
        Assert.Equal(4, usb.DeviceID.VersionLCD);
        // Bytes 0x34 and then 0x12 are expected to give serial 0x1234, low byte first.
        Assert.Equal(0x1234, usb.DeviceID.NumeroSerie);
        Assert.Equal(1, usb.DeviceID.AcabadoEquipo);
    }

    [Fact]
    public void WrittenBlockReadsBack()
    {
        // The stub pads this one-byte block with zeros to 64 bytes, so the reply still starts with
        // 53.
        UsbDeviceIXTANIX usb = Plug(new byte[] { 53 });
        usb.Open();
        byte[] bloque = new byte[UsbDeviceIXTANIX.MAX_BUFFER_SIZE];
        usb.InitBuffer(bloque);
        bloque[1] = 0xAB;
        usb.WritePacket(20, bloque);
        Assert.Equal(bloque, usb.ReadPacket(20));
    }

    [Fact]
    public void ReadFailsAfterClose()
    {
        UsbDeviceIXTANIX usb = Plug(new byte[] { 53 });
        usb.Open();
        usb.Close();
        Assert.Throws<IOException>(() => usb.ReadPacket(53));
    }

    [Fact]
    public void OpenWithoutDeviceThrowsNoUsbDevice()
    {
        UsbDeviceIXTANIX usb = new UsbDeviceIXTANIX();
        usb.Setup(Guid.NewGuid());
        Assert.Throws<UsbDeviceIXTANIX.NoUsbDeviceException>(usb.Open);
    }

    [Fact]
    public void IdentityWithWrongIdThrowsUnableToRead()
    {
        // The block is stored under 53 but starts with 54, and Open is expected to reject that
        // reply.
        UsbDeviceIXTANIX usb = Plug(new byte[] { 54 });
        Assert.Throws<UsbDeviceIXTANIX.UnableToReadException>(usb.Open);
    }
}

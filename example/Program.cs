using System;
using IXTANIX.Communication.WinUsb;
using WinUsbNet;

// Conectamos un equipo simulado (stubs/WinUsbNet) con su bloque de identidad 53, bajo el guid por defecto
UsbDevice equipo = new UsbDevice();
equipo.Blocks[53] = new byte[] { 53, 7, 2, 3, 4, 0x34, 0x12, 1 };
WinUsbManager.Attach(new Guid("42ca71ec-ce1c-44c2-82de-87d8d8ff6c1e"), equipo);

UsbDeviceIXTANIX usb = new UsbDeviceIXTANIX();
usb.DefaultSetup();
usb.Open();
Console.WriteLine($"Mode {usb.Mode}: IDEquipo {usb.DeviceID.IDEquipo}, VersionDatos {usb.DeviceID.VersionDatos}, " +
    $"VersionBase {usb.DeviceID.VersionBase}, VersionLCD {usb.DeviceID.VersionLCD}, " +
    $"NumeroSerie 0x{usb.DeviceID.NumeroSerie:X4}, AcabadoEquipo {usb.DeviceID.AcabadoEquipo}");

// Escribimos el bloque 20 y lo leemos de vuelta
byte[] bloque = new byte[UsbDeviceIXTANIX.MAX_BUFFER_SIZE];
usb.InitBuffer(bloque);
bloque[1] = 0x10;
bloque[2] = 0x20;
bloque[3] = 0x30;
usb.WritePacket(20, bloque);
Console.WriteLine("Written: " + BitConverter.ToString(bloque));
Console.WriteLine("Read:    " + BitConverter.ToString(usb.ReadPacket(20)));
usb.Close();

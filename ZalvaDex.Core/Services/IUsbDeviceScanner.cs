/*
 * Defines a USB scanner whose only operation, Scan, returns a UsbDeviceScanResult.
 */
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

public interface IUsbDeviceScanner
{
    UsbDeviceScanResult Scan();
}

namespace UsbPortScout
{
    // Plain words for what Windows reports, for someone who doesn't know what a USB controller is.
    internal static class Explain
    {
        public static string ShortStatus(ConnStatus s)
        {
            switch (s)
            {
                case ConnStatus.NoDevice: return "Empty";
                case ConnStatus.Connected: return "Working";
                case ConnStatus.FailedEnumeration: return "FAILED: device didn't start";
                case ConnStatus.GeneralFailure: return "FAILED: general failure";
                case ConnStatus.Overcurrent: return "FAILED: power overload";
                case ConnStatus.NotEnoughPower: return "FAILED: not enough power";
                case ConnStatus.NotEnoughBandwidth: return "FAILED: not enough bandwidth";
                case ConnStatus.HubNestedTooDeeply: return "FAILED: too many hubs in a row";
                case ConnStatus.InLegacyHub: return "Slowed down by an old hub";
                case ConnStatus.Enumerating: return "Starting up…";
                case ConnStatus.Reset: return "Resetting…";
                default: return "Unknown state";
            }
        }

        public static string Status(ConnStatus s)
        {
            switch (s)
            {
                case ConnStatus.NoDevice:
                    return "Nothing is plugged into this port.";
                case ConnStatus.Connected:
                    return "A device is plugged in and Windows is talking to it normally.";
                case ConnStatus.FailedEnumeration:
                    return "Something is plugged in but didn't answer Windows properly. Usually a faulty device or cable, or dirty " +
                           "contacts in the port: try another device here to tell which.";
                case ConnStatus.GeneralFailure:
                    return "The port reports a fault it can't name. Unplug the device, wait a few seconds and plug it back in; " +
                           "if it keeps failing, try another device.";
                case ConnStatus.Overcurrent:
                    return "The device drew too much power, so the port switched off to protect the PC. Unplug it: a shorted cable " +
                           "or bent pin is the usual cause. The port may stay off until a restart.";
                case ConnStatus.NotEnoughPower:
                    return "The device needs more power than this port can give. Plug it straight into the PC instead of a hub, " +
                           "or use a hub with its own power supply.";
                case ConnStatus.NotEnoughBandwidth:
                    return "Too many busy devices share this connection (webcams and audio devices take a lot). " +
                           "Move this device to another port, ideally one on the other side of the PC.";
                case ConnStatus.HubNestedTooDeeply:
                    return "The device sits behind too many hubs chained together. Plug it into the PC, or into the first hub.";
                case ConnStatus.InLegacyHub:
                    return "The device is behind an old USB 1 hub, which slows it down. Plug it into the PC directly.";
                case ConnStatus.Enumerating:
                    return "A device was just plugged in and Windows is still setting it up. Wait a few seconds.";
                case ConnStatus.Reset:
                    return "Windows is restarting the connection to this device. Wait a few seconds; if it never settles, the device or the port is faulty.";
                default:
                    return "Windows reported a state this app doesn't know. Unplug the device and plug it back in.";
            }
        }

        // Device Manager's problem codes, the ones USB devices and controllers show.
        public static string Problem(int code)
        {
            switch (code)
            {
                case 1: return "Windows has no working setup for this device. Reinstall its driver.";
                case 3: return "The driver is damaged, or the PC is short of memory. Restart the PC; if it stays, reinstall the driver.";
                case 10: return "The device couldn't start. Unplug it and plug it back in; if that doesn't help, update or reinstall its driver.";
                case 12: return "The device can't get the resources it needs, usually because another device took them.";
                case 14: return "The device needs the PC to be restarted before it works.";
                case 18: return "The driver must be reinstalled.";
                case 19: return "Windows' settings for this device are damaged. Uninstall it in Device Manager and plug it back in.";
                case 21: return "Windows is removing this device. Wait a few seconds and scan again.";
                case 22: return "The device is switched off (disabled) in Device Manager. Enable it there.";
                case 24: return "The device is missing, not working properly, or doesn't have all its drivers.";
                case 28: return "No driver is installed for this device. Install the maker's driver or let Windows Update find one.";
                case 29: return "The device is switched off in the PC's BIOS/firmware settings.";
                case 31: return "Windows couldn't load the driver for this device.";
                case 32: return "The driver's service is switched off.";
                case 37: return "The driver failed to start.";
                case 38: return "An earlier copy of the driver is still loaded. Restart the PC.";
                case 39: return "The driver is damaged or missing. Reinstall it.";
                case 40: return "The driver's registry entry is damaged. Reinstall it.";
                case 41: return "The driver loaded but can't find the device.";
                case 43: return "Windows stopped the device because it reported a problem. This is the usual sign of a faulty " +
                                "device, cable or port: try another port and another cable.";
                case 45: return "The device isn't connected now (Windows remembers it from before).";
                case 47: return "The device was prepared for safe removal. Unplug it and plug it back in.";
                case 48: return "The driver is blocked because it is known to cause problems. Get an updated driver.";
                case 52: return "Windows can't verify the driver's signature. Get a signed driver from the maker.";
                default: return "Windows reports a problem with this device. Open Device Manager for details.";
            }
        }
    }
}

/*
 * Declares the enums shared across the app: port connection statuses with Unknown fixed at 99, a
 * five-level health rating, and connector kinds.
 */
namespace UsbPortScout
{
    internal enum ConnStatus
    {
        NoDevice,
        Connected,
        FailedEnumeration,
        GeneralFailure,
        Overcurrent,
        NotEnoughPower,
        NotEnoughBandwidth,
        HubNestedTooDeeply,
        InLegacyHub,
        Enumerating,
        Reset,
        Unknown = 99
    }

    internal enum Health { Empty, Ok, Warn, Error, Busy }

    internal enum SlotKind { TypeA, TypeC, Thunderbolt, Header }
}

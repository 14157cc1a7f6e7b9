namespace CommunicationSettings.CPUtils
{
    /// <summary>
    /// Card types that CPUtilities.GetDeviceType tells apart by device id.
    /// </summary>
    public enum DeviceType
    {
        UNKNOWN,
        CP1613,
        CP1613A2,
        CP1623,
        CP1628,
        CP1612,
        CP1616,
        CP1512,
        CP1515,
        CP7515,
        MSTCP,
        SNTIE,
        CP5613,
        CP5613A2,
        CP5614A2,
        CP5613A3,
        CP5614A3,
        CP5623,
        CP5624,
        CP5611_OR_5621,
        CP5612,
        CP5622,
        CP5511,
        CP5512,
        CP5711,
        PCAdapter,
        PCAdapterUsbA2,
        TSAdapter,
        TSAdapterIE,
        USB,
        PcInternal
    }

    /// <summary>
    /// Which card list is built: the general one or the one for access points.
    /// </summary>
    public enum Mode
    {
        GENERAL,
        ACCESSPOINT
    }

    /// <summary>
    /// Protocol of a log device, as CPUtilities.GetLogDeviceType reads it.
    /// </summary>
    public enum LogDeviceType
    {
        Unknown,
        Profibus,
        FwlFastLoad,
        Fwl,
        Auto,
        Mpi,
        Ppi,
        TcpIpAuto,
        TcpIp,
        Iso,
        Rfc1006,
        TSadapterIE,
        TSadapter
    }

    /// <summary>
    /// Bus profile of a Profibus log device. Current stands for the profile already set.
    /// </summary>
    public enum BusProfile
    {
        DP,
        Standard,
        Universal,
        UserDefined,
        Current
    }

    /// <summary>
    /// Profibus baud rates by the number the device and the configuration use for each.
    /// </summary>
    public enum BaudRateEnum
    {
        BAUD_INVALID = -1,
        BAUD_9_6K = 0,
        BAUD_19_2K = 1,
        BAUD_93_75K = 2,
        BAUD_187_5K = 3,
        BAUD_500K = 4,
        BAUD_1_5M = 7,
        BAUD_3M = 8,
        BAUD_6M = 10,
        BAUD_12M = 11,
        BAUD_45_45K = 12
    }
}

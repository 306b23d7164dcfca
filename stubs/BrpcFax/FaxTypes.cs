// Replacement for the outside fax library BrpcFax: the enums that IxdaZo names.
namespace BrpcFax
{
    /// <summary>
    /// Color of the fax
    /// </summary>
    public enum FaxColorType
    {
        Color
    }

    /// <summary>
    /// Fax class of the device
    /// </summary>
    public enum FaxClassType
    {
        Class1
    }

    /// <summary>
    /// How the device is connected
    /// </summary>
    public enum FaxConnectType
    {
        LAN,
        USB,
        USB_COM
    }

    /// <summary>
    /// Send or receive
    /// </summary>
    public enum FaxMethodType
    {
        RX
    }

    /// <summary>
    /// File type of the received fax
    /// </summary>
    public enum FaxFileType
    {
        TIF = 0
    }
}

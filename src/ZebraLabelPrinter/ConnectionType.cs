/*
 * Names the printer connection kinds, each tagged with a display name through its Description
 * attribute.
 */
using System.ComponentModel;

namespace MobileInventoryCSLibrary.ZebraLabelPrinter
{
    public enum ConnectionType
    {
        [Description("Network")]
        Network,
        [Description("USB")]
        USB,
        [Description("USB Direct")]
        UsbDirect,
        [Description("Bluetooth")]
        Bluetooth
    }
}

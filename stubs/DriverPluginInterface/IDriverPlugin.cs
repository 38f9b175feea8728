// Stand-in for the contract assembly of the SCADA host program that loads driver plug-ins; that
// host cannot be had here. It declares only the members that the host (here: example/) calls.
using System.Windows.Forms;

namespace DriverPluginInterface
{
    /// <summary>
    /// A tag address with a value: the value read or to be written, or what the driver says of the tag.
    /// </summary>
    public class SendPack
    {
        public string TagAddress { get; set; }
        public string Value { get; set; }
    }

    public interface IDriverPlugin
    {
        int TaskRate { get; set; }
        string DriverAddress { get; set; }
        string TagAddress { get; set; }
        string TagAddressDesignMode { get; set; }
        UserControl ctlDriverAddress { get; }
        UserControl ctlTagAddressDesignMode { get; }
        bool TagScaleCheck();
        bool TagOffsetCheck();
        bool TaskRegister();
        bool TagRegister();
        SendPack TagClientAccess();
        SendPack TagDataType();
        bool AddTask();
        bool AddTag();
        bool Connect();
        SendPack Read();
        string Write(SendPack WritePack);
        bool Disconnect();
    }
}

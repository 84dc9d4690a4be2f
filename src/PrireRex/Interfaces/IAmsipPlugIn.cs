/*
 * Plug-in contract: an ID and icon, Init and Dispose, sending to or closing a receiver by id, and
 * a WPF settings control.
 */
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PrireRex.Interfaces
{
    public interface IAmsipPlugIn
    {
        string ID { get; }
        BitmapImage Icon { get; }

        void Init();
        void Dispose();

        bool SendMessage(string receiverId, string message);
        bool Close(string receiverId);

        UserControl GetSettingsView();
    }
}

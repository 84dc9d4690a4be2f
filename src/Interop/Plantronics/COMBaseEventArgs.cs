namespace Interop.Plantronics
{
    /// <summary>
    /// What a Plantronics base reports: the kind of event and the button pressed.
    /// </summary>
    public interface COMBaseEventArgs
    {
        COMDeviceEventType EventType { get; }
        int ButtonPressed { get; }
    }
}

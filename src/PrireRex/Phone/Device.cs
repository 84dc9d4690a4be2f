namespace PrireRex.Phone
{
    /// <summary>
    /// A sound card or camera as the engine lists it: ID is the engine's card number.
    /// </summary>
    public class Device
    {
        public Device(int id, AMSIP_DEVICE_TYPE type, string name, string displayName = null)
        {
            ID = id;
            Type = type;
            Name = name;
            DisplayName = string.IsNullOrEmpty(displayName) ? name : displayName;
        }

        public int ID { get; private set; }
        public AMSIP_DEVICE_TYPE Type { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
    }
}

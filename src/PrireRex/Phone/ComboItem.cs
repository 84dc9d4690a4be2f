/*
 * Holds an ID, a label and a device string; ValueObject.ComboOptions lists these.
 */
namespace PrireRex.Phone
{
    /// <summary>
    /// Class ComboItem
    /// </summary>
    public class ComboItem
    {
        public string ID { get; set; }
        public string Label { get; set; }
        public string Device { get; set; }
    }
}

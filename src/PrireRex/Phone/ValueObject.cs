/*
 * A bindable value entry of a feature code. Label is looked up under "feature_value_" plus Id,
 * with Id passed as the second argument, and Value raises PropertyChanged on each assignment.
 * IsCombo marks entries that have ComboOptions, which FeatureCode.IsOff leaves untouched.
 */
using System.ComponentModel;
using System.Collections.Generic;

namespace PrireRex.Phone
{
    public class ValueObject : INotifyPropertyChanged
    {
        public string Id { get; set; }
        public string Label
        {
            get { return Welsarex.Language.LangManager.GetValue("feature_value_" + Id, Id); }
        }

        public string SubscriptionId { get; set; }
        public string NotifyId { get; set; }
        public bool IsCombo { get; set; }

        /// <summary>
        /// The value starts as an empty string, not null, so bindings read "" before any
        /// assignment.
        /// </summary>
        private string _value = string.Empty;
        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                RaisePropertyChanged("Value");
            }
        }

        public List<ComboItem> ComboOptions { get; set; }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}

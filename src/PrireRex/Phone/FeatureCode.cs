/*
 * Represents one feature code of an account. It can bind to the UI through INotifyPropertyChanged
 * and be XML-serialized, with Name, EnableOrSubscribe and DisableOrNotify written as the name,
 * enable_value and disable_value attributes. The display text properties are skipped during
 * serialization and computed through the language manager from keys built on the lower-cased Name.
 * IsOn, IsOff and IsEnabled raise change notifications, and setting IsOff to true also blanks the
 * non-combo entries of ValueList.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace PrireRex.Phone
{
    /// <summary>
    /// Represents a feature code.
    /// </summary> 
    [System.Serializable]
    public class FeatureCode : INotifyPropertyChanged
    {
        #region Properties

        public string AccountID { get; set; }
        
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlIgnore]
        public string Label
        {
            // Name must be set before this is read, since ToLower on null throws; a Name of "CFU"
            // gives the key "feature_cfu".
            get { return Welsarex.Language.LangManager.GetValue("feature_" + Name.ToLower(), "feature_" + Name.ToLower()); }
        }

        [XmlIgnore]
        public string ToolTip
        {
            // The %NEWLINE% placeholder in the looked-up text is replaced with the platform
            // newline so a tooltip can span several lines.
            get { return Welsarex.Language.LangManager.GetValue("feature_tooltip_" + Name.ToLower(), "feature_tooltip_" + Name.ToLower()).Replace("%NEWLINE%", System.Environment.NewLine); }
        }

        [XmlIgnore]
        public string OnLabel
        {
            get { return Welsarex.Language.LangManager.GetValue("feature_on", "ON"); }
        }

        [XmlIgnore]
        public string OffLabel
        {
            get { return Welsarex.Language.LangManager.GetValue("feature_off", "OFF"); }
        }
        
        private bool? _isOn;
        [XmlIgnore]
        public bool? IsOn
        {
            // An unset (null) field reads as false, so the getter never returns null even though
            // the four-argument constructor stores null.
            get { return (!_isOn.HasValue) ? false : _isOn; }
            set
            {
                _isOn = value;
                RaisePropertyChanged("IsOn");
            }
        }

        private bool? _isOff;
        [XmlIgnore]
        public bool? IsOff
        {
            get { return (!_isOff.HasValue) ? false : _isOff; }
            set
            {
                _isOff = value;

                try
                {
                    // Only true clears values, while false or null leaves them as they are. Combo
                    // entries keep their selection. Any exception, for example from a null
                    // ValueList, is swallowed, so the field is still set and IsOff is still
                    // raised.
                    if (_isOff.HasValue && _isOff.Value)
                    {
                        foreach (ValueObject valueObject in ValueList)
                        {
                            if (!valueObject.IsCombo)
                                valueObject.Value = string.Empty;
                        }
                    }
                }
                catch { }

                RaisePropertyChanged("IsOff");
            }
        }
        
        public bool IsSubscription { get; set; }
        public bool IsInEditMode { get; set; }
        public bool IsChanged { get; set; }

        private bool _isEnabled = false;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        [XmlAttribute("enable_value")]
        public string EnableOrSubscribe { get; set; }
        [XmlAttribute("disable_value")]
        public string DisableOrNotify { get; set; }
        
        public System.Collections.Generic.List<ValueObject> ValueList { get; set; }

        #endregion

        #region Constructor

        public FeatureCode()
        {
        }

        public FeatureCode(string accountId)
        {
            AccountID = accountId;
        }

        /// <summary>
        /// Only this constructor puts the feature into edit mode; the others leave IsInEditMode
        /// false.
        /// </summary>
        public FeatureCode(string accountId, string name)
        {
            AccountID = accountId;
            Name = name;
            IsInEditMode = true;
        }

        public FeatureCode(string accountId, string name, string valueEnable, string valueDisable)
        {
            AccountID = accountId;
            Name = name;
            // This assignment goes through the setter and raises IsOn, but no handler can be
            // attached yet. ValueList stays null in every constructor.
            IsOn = null;
            IsSubscription = false;
            EnableOrSubscribe = valueEnable;
            DisableOrNotify = valueDisable;
        }
        #endregion

        #region Handler

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}

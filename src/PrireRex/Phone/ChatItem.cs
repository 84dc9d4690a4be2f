/*
 * Represents one chat message exchanged as XML. Each item holds an id, text, a local timestamp and
 * a Response flag, and converts itself to and from a string with XmlSerializer. Setting Response
 * to true empties the text, so a response item carries no message. On failure Serialize returns an
 * empty string and Deserialize returns null. Deserialize builds a new object rather than filling
 * this one.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization; 

namespace PrireRex.Phone
{
    [Serializable()]
    public class ChatItem
    {
        #region var
        private const string CHATITEM_VERSION = "1.0.0";
        private bool _response = false;
        #endregion var

        #region construction
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create items while
        /// deserializing.
        /// </summary>
        public ChatItem()
        {
        }

        /// <summary>
        /// Gives a new message a fresh unique id; the second constructor reuses a known id instead.
        /// </summary>
        public ChatItem(string message)
        {
            Guid = System.Guid.NewGuid().ToString();
            Timestamp = DateTime.Now;
            Message = message;
            Response = false;
        }

        public ChatItem(string guid, string message)
        {
            Guid = guid;
            Timestamp = DateTime.Now;
            Message = message;
            Response = false;
        }

        #endregion constructor

        #region property
        /// <summary>
        /// As a getter-only property it is not written by XmlSerializer, so the version never
        /// travels in the XML.
        /// </summary>
        public string Version
        {
            get
            {
                return CHATITEM_VERSION;
            }
        }

        public string Guid { get; set; }
        public string Message { get; set; }
        public DateTime Timestamp { get; set; }

        public bool Response
        {
            get
            {
                return this._response;
            }
            // XmlSerializer sets properties in element order, and Response follows Message. A
            // deserialized response therefore ends with empty text even if the XML had some.
            set
            {
                this._response = value;
                if (this._response)
                    this.Message = string.Empty;
            }
        }


        #endregion

        public string Serialize()
        {
            string xmlStr = null;
            try
            {
                XmlSerializer s = new XmlSerializer(typeof(ChatItem));

                using (StringWriter writer = new StringWriter())
                {
                    s.Serialize(writer, this);
                    xmlStr = writer.ToString();
                }
            }
            catch
            {
                xmlStr = string.Empty;
            }
            return xmlStr;
        }

        public object Deserialize(string xmlStr)
        {
            object item = null;
            try
            {
                XmlSerializer s = new XmlSerializer(typeof(ChatItem));

                XmlReaderSettings settings = new XmlReaderSettings();
                // Input containing a DTD throws, so the catch returns null; with no resolver,
                // external references are not fetched.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(new StringReader(xmlStr), settings))
                {
                    // Returns object, so callers must cast the result to ChatItem.
                    item = s.Deserialize(reader);
                }
            }
            catch
            {
                item = null;
            }
            return item;
        }
    }
}

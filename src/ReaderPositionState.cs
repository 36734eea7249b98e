/*
 * Plain holder for an XML node list, one node, an id and an integer position.
 */
using System.Xml;

namespace ObviNo.Connectors.DBF
{
    class ReaderPositionState
    {
        public XmlNodeList CurrentNodes { get; set;}
		public XmlNode CurrentNode { get; set;}
		public string CurrentId { get; set;}
		public int CurrentPosition { get; set;}
    }
}

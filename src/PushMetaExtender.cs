/*
 * Supplies connector metadata to the host. Setting ConnectorSettings opens a Client, reads the
 * push metadata XML and wraps it in a MetaDataDocument that the other members read. ImportType
 * then picks an import's records from that document and fills any blank field descriptions from
 * the field ids, while PermittedImports lists every import in it. ConnectorSettings must therefore
 * be set before ImportType, MetaDataDocument or PermittedImports are used.
 */
using Realisable.Connectors;
using Realisable.Utils;
using Realisable.Utils.DTO;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Xml;

namespace ObviNo.Connectors.DBF
{
    public class PushMetaExtender : ICustomMetaExtender
    {
        private Client _client;
        private SystemConnectorDTO _connectorSettings;
        private MetaDataDocument _metaDocument;
        private string _currentImportId;

        public PushMetaExtender()
        {
        }

        public Bitmap ConnectorBitmap
        {
            // Each read builds a new Bitmap from the embedded icon resource.
            get { return new Bitmap(ResourceHelper.GetEmbeddedResource(Constants.PUSH_CONNECTOR_ICON, GetType().Assembly)); }
        }

        public SystemConnectorDTO ConnectorSettings
        {
            get { return _connectorSettings; }
            set
            {
                //Only if not already Intialised
                if (_connectorSettings == null || _connectorSettings.SystemId != value.SystemId)
                {
                    OpenConnection(value);
                    var xmlmeta = _client.XmlDocumentPushMetaData();
                    CloseConnection();

                    XmlDocument xmlDocument = new XmlDocument();

                    xmlDocument.LoadXml(xmlmeta);

                    _metaDocument = new MetaDataDocument(xmlDocument);
                    // The settings are stored only after the XML has loaded, so a load failure
                    // leaves the previous settings and document in place.
                    _connectorSettings = value;
                }
            }
        }

        public List<string> CustomFieldAttributes
        {
            // A new empty list on each read; no custom field or record attributes are defined.
            get { return new List<string>(); }
        }

        public List<string> CustomRecordAttributes
        {
            get { return new List<string>(); }
        }

        public string ImportType
        {
            get { return _currentImportId; }
            set
            {
                _currentImportId = value;
                // The lookup needs _metaDocument, which exists only after ConnectorSettings has
                // been set.
                foreach (var record in _metaDocument[_currentImportId])
                {
                    var fields = record.Fields;
                    foreach (var field in fields)
                    {
                        if (string.IsNullOrEmpty(field.Description))
                        {
                            StringBuilder sb = new StringBuilder();
                            char prev = '\0';
                            // A space is inserted where a lowercase letter is followed by an
                            // uppercase one, so "SalesOrderDetail" becomes "Sales Order Detail"
                            // while "ABCDef" is unchanged; the '\0' start value prevents a leading
                            // space.
                            foreach (char ch in field.Id)
                            {
                                if (char.IsLower(prev) && char.IsUpper(ch))
                                {
                                    sb.Append(' ');
                                }
                                sb.Append(ch);
                                prev = ch;
                            }
                            field.Description = sb.ToString();
                        }
                    }
                }
            }
        }

        public MetaDataDocument MetaDataDocument
        {
            get { return _metaDocument; }
        }

        public List<SystemImport> PermittedImports
        {
            get
            {
                if (_connectorSettings == null)
                    throw new System.InvalidOperationException("SystemConnector has not been set.");
                
                // Copies the document's imports into a new list on each call, so callers can
                // change the list without affecting the document.
                return new List<SystemImport>(_metaDocument);
            }
        }

        public string PrettifiedConnectorName(string language)
        {
            return Constants.CONNECTOR_NAME;
        }

        private void OpenConnection(SystemConnectorDTO system)
        {
            _client = new Client(system);
        }

        private void CloseConnection()
        {

        }
    }
}

/*
 * Serves the platform's metadata for the pull side of the connector. Setting ConnectorSettings for
 * a different system fetches the metadata XML through a Client, parses it into a MetaDataDocument
 * and clears the description flags. PermittedImports and MetaDataDocument then expose that cached
 * document. Setting ImportType afterwards fills in missing field descriptions for that import's
 * records, once per record, as tracked in _updateFlag. ValidateSettings repeats the fetch and
 * replaces the cached document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml;
using Realisable.Connectors;
using Realisable.JobDefinition;
using Realisable.Utils;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors.DBF
{
    public class PullMetaExtender : ICustomMetaExtender, ICustomReader
    {
        /// <summary>
        /// Keyed by "importId-recordId", and a true entry means that record's empty descriptions
        /// have already been filled, so later ImportType sets skip it.
        /// </summary>
        private Dictionary<string, bool> _updateFlag = new Dictionary<string, bool>();
        private SystemConnectorDTO _connectorSettings;
        private MetaDataDocument _metaDocument;
        private string _currentImportId;
        private Client _client;

        #region ICustomMetaExtender Members

        public Bitmap ConnectorBitmap
        {
            get
            {
                // A new Bitmap is built from the embedded resource on every read of this property.
                return new Bitmap(ResourceHelper.GetEmbeddedResource(Constants.PULL_CONNECTOR_ICON, GetType().Assembly));
            }
        }

        public SystemConnectorDTO ConnectorSettings
        {
            get { return _connectorSettings; }
            set
            {
                // The metadata is reloaded only when no settings are held yet or the SystemId
                // changes, so assigning settings for the same system keeps the cached document and
                // flags.
                if (_connectorSettings == null || _connectorSettings.SystemId != value.SystemId)
                {
                    _updateFlag = new Dictionary<string, bool>();

                    OpenConnection(value);
                    var xmlmeta = _client.XmlDocumentPullMetaData();
                    CloseConnection();

                    var xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(xmlmeta);
                    _metaDocument = PullConnectorMetaGatherer.RetrieveMetaDocument(xmlDocument);
                    _connectorSettings = value;
                }
            }
        }

        public List<string> CustomFieldAttributes
        {
            get { return new List<string>(); }
        }

        public List<string> CustomRecordAttributes
        {
            get { return new List<string>(); }
        }

        public string ImportType
        {
            get { return _currentImportId; }
            // ConnectorSettings must have been set first, because _metaDocument is indexed by the
            // import id here and stays unset until then.
            set
            {
                _currentImportId = value;

                // Here we toy with the metadata a little bit, because we know we might need to adjust
                // some field descriptions based on our connector business logic (remember this is an
                // ERP specific connector)!
                foreach (var recordAttrs in _metaDocument[_currentImportId])
                {
                    var attrId = _currentImportId + "-" + recordAttrs.Id;
                    if (!_updateFlag.ContainsKey(attrId) || !_updateFlag[attrId])
                    {
                        // First, check for null in some of the description fields and throw in a generic one (based on the field name)
                        var fields = recordAttrs.Fields;
                        foreach (var field in fields)
                        {
                            if (string.IsNullOrEmpty(field.Description))
                            {
                                var sb = new StringBuilder();
                                var prevChar = '\0';
                                // Splits camel case at each lowercase-to-uppercase change, so
                                // "creditLimit" becomes "credit Limit", while "CUSTNO" and
                                // "custno" stay as they are because no lowercase letter precedes
                                // an uppercase one. The starting '\0' never counts as lowercase,
                                // so no leading space is added.
                                foreach (var ch in field.Id)
                                {
                                    if (char.IsLower(prevChar) && char.IsUpper(ch)) sb.Append(' ');
                                    sb.Append(ch);
                                    prevChar = ch;
                                }
                                field.Description = sb.ToString();
                            }
                        }
                        // This is reached only when the key is absent, because entries are only
                        // ever added as true, so Add cannot meet a duplicate.
                        _updateFlag.Add(attrId, true);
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
                TraceWriter.Write("PermittedImports - GET");

                // The check is on the settings rather than the document. The list returned is a
                // copy, so callers changing it leave the cached metadata untouched.
                if (_connectorSettings == null)
                {
                    throw new InvalidOperationException("SystemConnector has not been set.");
                }

                return new List<SystemImport>(_metaDocument);
            }
        }

        public string PrettifiedConnectorName(string language)
        {
            return Constants.CONNECTOR_NAME;
        }

        #endregion

        #region ICustomReader Members

        public IList<ReaderOption> GetReaderOptions(string language)
        {
            IList<ReaderOption> readerOptions = new List<ReaderOption>();
            return readerOptions;
        }

        public void ValidateSettings(TransformDefinition transformDefinition, IList<ReaderOption> options,
            string[] optionValues)
        {
            //Opening a dummy connection
            OpenConnection(_connectorSettings);
            var xmlmeta = _client.XmlDocumentPullMetaData();
            CloseConnection();

            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlmeta);
            _metaDocument = PullConnectorMetaGatherer.RetrieveMetaDocument(xmlDocument);
        }

        private void OpenConnection(SystemConnectorDTO system)
        {
            _client = new Client(system);
        }

        private void CloseConnection()
        {
        }

        #endregion
    }
}

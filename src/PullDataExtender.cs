/*
 * Exposes the DBF data to the host framework as a pull reader. Setting ConnectorSettings connects
 * the DbfHelper, loads its data dictionary XML as the metadata document and, when the system
 * changes, clears the per-import flags. PermittedImports and ImportType read that document, so
 * ConnectorSettings must be set before either is used. Setting ImportType fills empty field
 * descriptions, at most once per import and table pair, which _updateFlag tracks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Xml;

using Realisable.JobDefinition;
using Realisable.Connectors;
using Realisable.Utils;
using ObviNo.Connectors.DBF;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors.DBF {
    public class PullDataExtender : ICustomMetaExtender, ICustomReader
    {
        #region Private Constants
        private const string CONNECTOR_NAME = "Sage Pro DBF Reader";
        private const string CONNECTOR_BITMAP = "ProLogoPull-lrg.bmp";
        private const string META_DOCUMENT = "MetaDocument.xml";
        #endregion

        #region Private Instance Variables
        private DbfHelper helper = new DbfHelper();
        /// <summary>
        /// Keyed "importId-tableName"; an entry is added once that table's descriptions are filled,
        /// and the whole map is replaced when a different SystemId is set.
        /// </summary>
        private Dictionary<string, bool> _updateFlag = new Dictionary<string, bool>();
        private string _currentImportId;
        private MetaDataDocument _metaDocument;
        private SystemConnectorDTO _connectorSettings;
        #endregion

        #region ICustomMetaExtender Members

        public string PrettifiedConnectorName(string language)
        {
            return CONNECTOR_NAME;
        }
        /// <summary>
        /// Reads the logo from the assembly's embedded resources on every access, so each read
        /// returns a new Bitmap.
        /// </summary>
        public Bitmap ConnectorBitmap 
        { 
            get 
            {
                // Get bitmap from embedded resources
                return new Bitmap(ResourceHelper.GetEmbeddedResource(CONNECTOR_BITMAP, GetType().Assembly));
            } 
        }
        public List<string> CustomRecordAttributes
        {
            get
            {
                return new List<string>();
            }
        }
        public List<string> CustomFieldAttributes
        {
            get
            {
                return new List<string>();
            }
        }
        #endregion

        #region ICustomReader Members

        public SystemConnectorDTO ConnectorSettings
        {
            get
            {
                return _connectorSettings;
            }
            set
            {
                // Flags reset on the first assignment or when SystemId changes; re-setting the
                // same system keeps them, so descriptions aren't recomputed.
                if (_connectorSettings == null || _connectorSettings.SystemId != value.SystemId)
                {
                    _updateFlag = new Dictionary<string, bool>();
                }

                OpenConnection(value);
                string metaXmlString = helper.GetDataDictionaryXML();
                XmlDocument metaXmlDocument = new XmlDocument();
                metaXmlDocument.LoadXml(metaXmlString);
                _metaDocument = PullConnectorMetaGatherer.RetrieveMetaDocument(metaXmlDocument);
                // Assigned last, so if connecting or loading the metadata throws, the previous
                // settings remain.
                _connectorSettings = value;
            }
        }

        public MetaDataDocument MetaDataDocument
        {
            get
            {
                return _metaDocument;
            }
        }

        public List<SystemImport> PermittedImports
        {
            get
            {
                if (_connectorSettings == null)
                {
                    throw new Exception("SystemConnector has not been set");
                }
                // Returns a copy, so callers changing the list don't alter the metadata document.
                return new List<SystemImport>(this._metaDocument);
            }
        }

        public string ImportType
        {
            get
            {
                return this._currentImportId;
            }
            // Reads the metadata for the chosen import and reconnects with the stored settings,
            // which must therefore be set first.
            set
            {
                this._currentImportId = value;
                bool openedConnection = false;
                try
                {
                    foreach (RecordAttributes recordAttributes in _metaDocument[this._currentImportId])
                    {
                        string tableName = recordAttributes.Id;
                        string updateCheckName = this._currentImportId + "-" + tableName;

                        if (!this._updateFlag.ContainsKey(updateCheckName) || !this._updateFlag[updateCheckName])
                        {
                            if (!openedConnection)
                            {
                                // Connects at most once per assignment, and only if some table
                                // still needs descriptions.
                                this.OpenConnection(this._connectorSettings);
                                openedConnection = true;
                            }
                            var fields = recordAttributes.Fields;
                            foreach (var field in fields)
                            {
                                if (string.IsNullOrEmpty(field.Description))
                                {
                                    // Derives a description by putting a space before each
                                    // upper-case letter that follows a lower-case one, e.g.
                                    // "shipToName" becomes "ship To Name".
                                    StringBuilder sb = new StringBuilder();
                                    char previousChar = '\0';
                                    foreach (char ch in field.Id)
                                    {
                                        if (char.IsLower(previousChar) && char.IsUpper(ch))
                                            sb.Append(' ');
                                        sb.Append(ch);
                                        previousChar = ch;
                                    }
                                    field.Description = sb.ToString();
                                }
                            }
                            this._updateFlag.Add(updateCheckName, true);
                        }
                    }
                }
                finally
                {
                    if (openedConnection)
                    {
                        this.CloseConnection();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Offers no reader options; the list is always empty.
        /// </summary>
        public IList<ReaderOption> GetReaderOptions(string language)
        {
            IList<ReaderOption> result = new List<ReaderOption>();

            return result;
        }

        /// <summary>
        /// Pairs options with optionValues by position. The value for id Option1 becomes optionA
        /// and the value of any other id becomes optionB, with the last such value winning. Throws
        /// only when both are non-empty and equal.
        /// </summary>
        public void ValidateSettings(TransformDefinition transformDefinition, IList<ReaderOption> options, string[] optionValues)
        {
            // simple option check, more is usually required to check a valid value.

            string optionA = string.Empty;
            string optionB = string.Empty;
            for (int i = 0; i < options.Count; i++)
            {
                ReaderOption option = options[i];
                if (option.Id == "Option1")
                {
                    optionA = optionValues[i];
                }
                else
                {
                    optionB = optionValues[i];
                }
            }

            if (optionA != string.Empty && optionB != string.Empty && optionA == optionB)
            {
                throw new Exception("Option 1 cannot be the same value as option 2");
            }
        }

        #region Private Methods

        /// <summary>
        /// Only stores settings in the helper; each query opens its own connection.
        /// </summary>
        private void OpenConnection(SystemConnectorDTO system)
        {
            helper.Connect(system);
        }

        private void CloseConnection()
        {
        }

        #endregion
    }
}

/*
 * Stand-in for the integration platform's Realisable.Connectors: the interfaces it loads connector
 * extenders through and the metadata document they describe their imports with.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using Realisable.JobDefinition;
using Realisable.Utils.DTO;

namespace Realisable.Connectors
{
    public interface ICustomMetaExtender
    {
        Bitmap ConnectorBitmap { get; }
        SystemConnectorDTO ConnectorSettings { get; set; }
        List<string> CustomFieldAttributes { get; }
        List<string> CustomRecordAttributes { get; }
        string ImportType { get; set; }
        MetaDataDocument MetaDataDocument { get; }
        List<SystemImport> PermittedImports { get; }
        string PrettifiedConnectorName(string language);
    }

    public interface ICustomReader
    {
        IList<ReaderOption> GetReaderOptions(string language);
        void ValidateSettings(TransformDefinition transformDefinition, IList<ReaderOption> options, string[] optionValues);
    }

    public class ReaderOption
    {
        public string Id { get; set; }
    }

    public class SystemImport
    {
        public string Id { get; set; }
        public string Name { get; set; }
        internal List<RecordAttributes> Records = new List<RecordAttributes>();
    }

    public class RecordAttributes
    {
        public string Id { get; set; }
        public List<FieldAttributes> Fields = new List<FieldAttributes>();
    }

    public class FieldAttributes
    {
        public string Id { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The imports of a connector, each with its records and their fields.
    /// </summary>
    public class MetaDataDocument : IEnumerable<SystemImport>
    {
        private readonly List<SystemImport> _imports = new List<SystemImport>();

        internal MetaDataDocument()
        {
        }

        /// <summary>
        /// Reads the push metadata: IMPORTS/IMPORT/VIEWS/VIEW/FIELD.
        /// </summary>
        public MetaDataDocument(XmlDocument document)
        {
            foreach (XmlElement import in document.SelectNodes("/IMPORTS/IMPORT"))
            {
                var systemImport = Add(import.GetAttribute("id"), import.GetAttribute("name"));
                foreach (XmlElement view in import.SelectNodes("VIEWS/VIEW"))
                {
                    systemImport.Records.Add(ReadRecord(view, view.GetAttribute("id"), "FIELD", "id"));
                }
            }
        }

        internal SystemImport Add(string id, string name)
        {
            var systemImport = new SystemImport { Id = id, Name = name };
            _imports.Add(systemImport);
            return systemImport;
        }

        internal static RecordAttributes ReadRecord(XmlElement element, string id, string fieldElement, string fieldIdAttribute)
        {
            var record = new RecordAttributes { Id = id };
            foreach (XmlElement field in element.SelectNodes(fieldElement))
            {
                record.Fields.Add(new FieldAttributes { Id = field.GetAttribute(fieldIdAttribute) });
            }
            return record;
        }

        public IEnumerable<RecordAttributes> this[string importId]
        {
            get { return _imports.Single(import => import.Id == importId).Records; }
        }

        public IEnumerator<SystemImport> GetEnumerator()
        {
            return _imports.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class PullConnectorMetaGatherer
    {
        /// <summary>
        /// Reads the pull metadata: MetaData/DataType/Record/Field, one import per DataType.
        /// </summary>
        public static MetaDataDocument RetrieveMetaDocument(XmlDocument document)
        {
            var metaDocument = new MetaDataDocument();
            foreach (XmlElement dataType in document.SelectNodes("/MetaData/DataType"))
            {
                var systemImport = metaDocument.Add(dataType.GetAttribute("name"), dataType.GetAttribute("name"));
                foreach (XmlElement record in dataType.SelectNodes("Record"))
                {
                    systemImport.Records.Add(MetaDataDocument.ReadRecord(record, record.GetAttribute("name"), "Field", "name"));
                }
            }
            return metaDocument;
        }
    }
}

/*
 * A command-line host that drives the connector's classes the way the platform would and prints
 * what they return. Main picks one of three commands from the first argument and the argument
 * count: meta, push or table. Meta creates an extender class by name, passes it the System
 * Connector settings and prints its name, logo size and imports. It can also print one import's
 * records and fields and, for a class that is also a reader, check its reader options. Push runs
 * the transactions from an XML file through PushDataInterop and prints every audit event raised.
 * Table prints one table as XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ObviNo.Connectors.DBF;
using Realisable.Connectors;
using Realisable.Data.Transform;
using Realisable.JobDefinition;
using Realisable.Resources;
using Realisable.Utils;
using Realisable.Utils.DTO;

namespace Host
{
    /// <summary>
    /// Does the host's part for the connector: loads its classes, hands them the System Connector's
    /// settings and the transactions, and prints what they give back.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Arguments past the ones each command reads are ignored; table alone needs an exact
            // count, and anything unmatched prints the usage text and exits with 1.
            if (args.Length >= 4 && args[0] == "meta")
            {
                Meta(args[1], Settings(args[2], args[3]), args.Length > 4 ? args[4] : null);
            }
            else if (args.Length >= 5 && args[0] == "push")
            {
                // The optional last argument names an eTransformErrorAction and defaults to Abort;
                // the exit code comes from Push.
                return Push(args[1], args[2], Settings(args[3], args[4]), args.Length > 5 ? args[5] : "Abort");
            }
            else if (args.Length == 4 && args[0] == "table")
            {
                Console.WriteLine(new Client(Settings(args[2], args[3])).XmlDocumentTable(args[1]));
            }
            else
            {
                Console.WriteLine("Host meta <class> <connection string> <company> [import id]");
                Console.WriteLine("Host push <import type> <transactions file> <connection string> <company> [error action]");
                Console.WriteLine("Host table <table> <connection string> <company>");
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Only the connection string and company come from the command line; SystemId is always 1.
        /// </summary>
        static SystemConnectorDTO Settings(string connectionString, string company)
        {
            return new SystemConnectorDTO { SystemId = 1, ConnectionString = connectionString, Company = company };
        }

        static void Meta(string className, SystemConnectorDTO system, string importId)
        {
            // GetType is asked to throw, so a wrong class name fails here instead of giving null.
            // The class must live in the same assembly as Client, in ObviNo.Connectors.DBF, and
            // have a parameterless constructor. The cast fails for a type that is not an
            // ICustomMetaExtender.
            var extender = (ICustomMetaExtender)Activator.CreateInstance(typeof(Client).Assembly.GetType("ObviNo.Connectors.DBF." + className, true));
            // The settings go in before any other member is read, since the push extender loads
            // its imports, and throws, when its settings are assigned.
            extender.ConnectorSettings = system;

            Console.WriteLine(extender.PrettifiedConnectorName("en"));
            // The bitmap is disposed once its size has been printed.
            using (var logo = extender.ConnectorBitmap)
            {
                Console.WriteLine(String.Format("Logo: {0}x{1}", logo.Width, logo.Height));
            }
            foreach (var import in extender.PermittedImports)
            {
                Console.WriteLine(String.Format("Import {0}: {1}", import.Id, import.Name));
            }

            if (importId != null)
            {
                // ImportType is set before MetaDataDocument is read, and the same id selects that
                // import's records from the document.
                extender.ImportType = importId;
                foreach (var record in extender.MetaDataDocument[importId])
                {
                    Console.WriteLine(String.Format("Record {0}:", record.Id));
                    foreach (var field in record.Fields)
                    {
                        Console.WriteLine(String.Format("    {0}: {1}", field.Id, field.Description));
                    }
                }
            }

            // Only extenders that also implement ICustomReader get their options checked.
            var reader = extender as ICustomReader;
            if (reader != null)
            {
                IList<ReaderOption> options = reader.GetReaderOptions("en");
                // Each option is checked with a blank TransformDefinition and one null value per
                // option; the next line prints only if ValidateSettings did not throw.
                reader.ValidateSettings(new TransformDefinition(), options, new string[options.Count]);
                Console.WriteLine(String.Format("Reader settings valid ({0} options).", options.Count));
            }
        }

        static int Push(string importType, string fileName, SystemConnectorDTO system, string errorAction)
        {
            // TransformId is the id the audit callbacks receive, and the import type travels to
            // the connector as a transform option.
            var transformDefinition = new TransformDefinition { TransformId = "Host" };
            transformDefinition.Options[GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT] = importType;
            var transactions = new XmlDocument();
            transactions.Load(fileName);
            var auditLog = new TransformAuditLog();
            int result = 0;

            // The using block disposes the process even when Process throws. The false argument
            // turns test mode off, and the update operation is the enum's default value.
            using (var process = new PushDataInterop())
            {
                process.Initialise(transformDefinition, new TransactionIterator(transactions), false,
                    errorAction.ConvertTo<eTransformErrorAction>(), default(eERPUpdateOperation), system, auditLog);
                // Only a failure inside Process becomes exit code 1. Errors from loading the file,
                // parsing the error action or Initialise leave Main as exceptions.
                try
                {
                    process.Process();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(String.Format("Import failed: {0}", ex.Message));
                    result = 1;
                }
            }

            // The audit log is printed after both success and failure, so a failed run still shows
            // the events raised before it stopped.
            Console.WriteLine(String.Format("{0} audit events:", auditLog.Events.Count));
            foreach (var auditEvent in auditLog.Events)
            {
                Console.WriteLine(auditEvent);
            }
            return result;
        }
    }
}

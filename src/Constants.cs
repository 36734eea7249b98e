/*
 * Defines the connector's fixed strings: its name, the icon and meta-document file per pull and
 * push side, and the generic document types.
 */
namespace ObviNo.Connectors.DBF
{
	public class Constants
	{
		public const string CONNECTOR_NAME = "Sage Pro DBF Connector";

		// Pull connector strings
		public const string PULL_CONNECTOR_ICON = "ProLogoPull-lrg.bmp";
		public const string PULL_META_DOCUMENT = "";


		// Generic doc types
		public const string CUSTOMER = "Customers";
		public const string CUSTOMER_DESC = "Customers";

		/// <summary>
		/// Each document type pairs an identifier with a display description; only the sales order
		/// pair differ, by the added space.
		/// </summary>
		public const string SALES_ORDER = "SalesOrder";
		public const string SALES_ORDER_DESC = "Sales Order";

		// Push connector strings
		public const string PUSH_CONNECTOR_ICON = "ProLogoPush-lrg.bmp";
		public const string PUSH_META_DOCUMENT = "PushMetaDocument.xml";
	}
}

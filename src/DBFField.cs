/*
 * Describes one field by name and data-type text, filled by constructor or by property setters.
 */
namespace ObviNo.Connectors.DBF
{
	public class DBFField
	{
		// Needed for XmlSerializer
		public DBFField() { }

		public DBFField(string name, string dtype)
		{
			Name = name;
			DType = dtype;
		}

		public string Name { set; get; }

		public string DType { set; get; }

		/// <summary>
		/// Joins name and type with a dash, so "Qty" and "int" give "Qty - int".
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0} - {1}", Name, DType);
		}
	}
}

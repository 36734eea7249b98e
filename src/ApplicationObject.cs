using System;

namespace ObviNo.Connectors.DBF
{
	/// <summary>
	/// Each instance comes only from Create; Update, GetFieldValue and SetFieldValue act on that
	/// one object.
	/// </summary>
	public class ApplicationObject
	{
		/// <summary>
		/// Create a new instance of an Application Object
		/// </summary>
		public static ApplicationObject Create()
		{
			return new ApplicationObject();
		}

		public void Update() { }

		/// <summary>
		/// Get the value of field in the application object
		/// </summary>
		/// <param name="field">Fieldname</param>
		/// <returns>Value of the field casted as a string</returns>
		public string GetFieldValue(string field)
		{
			// Every field name gives the same empty string, so a caller cannot tell an absent
			// field from an empty one.
			return string.Empty;
		}

		/// <summary>
		/// Set the value of a field in the application object
		/// </summary>
		/// <param name="field">fieldname</param>
		/// <param name="value">value to set on the field</param>
		public void SetFieldValue(string field, Object value)
		{
		}
	}
}

/*
 * Carries the path for DatFile to open and whether to open it read-only.
 */
namespace Ralratia.DatFileTools
{
	public class DatFileInitParams
	{
		#region Public properties

		public string FileName { get; set; }
		public bool IsReadOnly { get; set; }

		#endregion Public properties
	}
}

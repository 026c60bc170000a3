/*
 * A key/value pair carried in a job's Parameters list.
 */
namespace MelodyManager
{
	public class Parameter
	{
		public Parameter()
		{

		}

		public string Key { get; set; }
		public string Value { get; set; }
	}
}

/*
 * Joins a name, line, column and a per-instance counter raised on every call, so repeated
 * positions differ.
 */
namespace APIUpdater.Framework.Util
{
	public class UniqueNameProvider
	{
		public static readonly UniqueNameProvider Instance = new UniqueNameProvider();

		int counter;

		public string MakeName(string name, int line, int column)
		{
			return string.Format("{0}_{1}_{2}_{3}", name, line, column, ++counter);
		}
	}
}

/*
 * Country record whose name is nameru when Lang.Current is "RU", otherwise nameua, and is skipped
 * in JSON.
 */
using Core.Common;

namespace Logic.Dictionaries.Structs
{
	public class Country
	{
		public string nameru = null;
		public string nameua = null;
		public string phone_code = null;
        public string code = null;
        [JSON.Ignore] public string name { get { return Language.Lang.Current == "RU" ? nameru : nameua; } }
    }
}

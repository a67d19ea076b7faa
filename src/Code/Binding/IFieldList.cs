using System.Collections.Generic;

namespace Bellanor
{
	// A FieldList as NetworkObject.UpdateFrom fills it.
	public interface IFieldList
	{
		void UpdateFrom(List<object> src);
	}
}

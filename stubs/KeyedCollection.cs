// Stand-in for InfiniTec.Collection.Generic.KeyedCollection, an outside library that no package
// registry serves: a keyed collection whose key comes from a selector given to the constructor.
using System;

namespace InfiniTec.Collection.Generic
{
	public class KeyedCollection<TKey, TItem> : System.Collections.ObjectModel.KeyedCollection<TKey, TItem>
	{
		private readonly Func<TItem, TKey> _KeySelector;

		public KeyedCollection(Func<TItem, TKey> keySelector)
		{
			_KeySelector = keySelector ?? throw new ArgumentNullException(nameof(keySelector));
		}

		protected override TKey GetKeyForItem(TItem item) => _KeySelector(item);
	}
}

/*
 * Remembers which converted delegate was made for each source delegate, so the exact delegate
 * attached to an event can be found again when detaching it.
 */
using System;
using System.Collections.Generic;

namespace AddressableUtils {
    internal class CallbackMapping<TSrc, TDest> {

        private readonly Dictionary<Action<TSrc>, Action<TDest>> table = new Dictionary<Action<TSrc>, Action<TDest>>();
        public Action<TDest> Add(Action<TSrc> src, Func<Action<TSrc>, Action<TDest>> converter) {
            // Delegates compare equal by target and method, so adding a delegate equal to one
            // already stored reuses its converted delegate instead of converting again.
            if (table.ContainsKey(src))
                return table[src];
            return table[src] = converter(src);
        }

        public Action<TDest> Remove(Action<TSrc> src) {
            var res = table[src];
            table.Remove(src);
            return res;
        }
    }
}

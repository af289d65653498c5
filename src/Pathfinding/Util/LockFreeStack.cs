/*
 * Lets several threads push paths onto one shared linked stack without a lock, and lets one caller
 * take the whole chain at once.
 */
using System.Threading;

namespace Pathfinding.Util {
	public class LockFreeStack {
		public Path head;

		public void Push (Path p) {
			while (true) {
				p.next = head;
				var preExchangeVal = Interlocked.CompareExchange(ref head, p, p.next);
				if (preExchangeVal == p.next) break;
			}
		}

		public Path PopAll () {
			var result = Interlocked.Exchange(ref head, null);
			return result;
		}
	}
}

/*
 * Each side keeps an inbox: Send enqueues onto the peer's inbox under the peer's lock, and Close
 * marks both sides closed so later Sends fail.
 */
using System;
using System.Collections.Generic;

namespace DressmakerCoop
{
	/// <summary>
	/// An in-process pair of links: messages sent on one arrive on the other
	/// without any network.
	/// </summary>
	public sealed class MemoryLink : IMessageLink
	{
		private readonly Queue<byte[]> inbox = new Queue<byte[]>();
		private MemoryLink peer;
		private bool closed;

		public static void Pair(out MemoryLink a, out MemoryLink b)
		{
			a = new MemoryLink();
			b = new MemoryLink();
			a.peer = b;
			b.peer = a;
		}

		public bool Send(byte[] data, int count)
		{
			// The copy lets the caller reuse its buffer as soon as Send returns.
			var copy = new byte[count];
			Buffer.BlockCopy(data, 0, copy, 0, count);
			lock (peer.inbox) {
				if (closed || peer.closed) return false;
				peer.inbox.Enqueue(copy);
			}
			return true;
		}

		public bool Receive(List<byte[]> into)
		{
			lock (inbox) {
				while (inbox.Count > 0) into.Add(inbox.Dequeue());
				// Messages queued before Close are still handed over, even when this returns
				// false.
				return !closed;
			}
		}

		public void Close()
		{
			lock (inbox) closed = true;
			lock (peer.inbox) peer.closed = true;
		}
	}
}

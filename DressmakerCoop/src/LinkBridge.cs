/*
 * Relays bytes both ways between a local TCP connection and a message link, using one background
 * thread per direction. The upstream thread reads socket chunks of up to ChunkBytes and sends each
 * one; the downstream thread polls the link and writes received messages to the socket. Whichever
 * thread stops first, through end of stream, a failed send, a closed link or an I/O error, calls
 * Dispose, which closes both ends and so stops the other thread.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace DressmakerCoop
{
	public sealed class LinkBridge : IDisposable
	{
		public const int ChunkBytes = 64 * 1024;
		private readonly TcpClient local;
		private readonly IMessageLink link;
		private int closed;
		public event Action Closed;

		public LinkBridge(TcpClient local, IMessageLink link)
		{
			this.local = local;
			this.link = link;
			local.NoDelay = true;
			new Thread(Upstream) { IsBackground = true, Name = "DressmakerCoop.BridgeOut" }.Start();
			new Thread(Downstream) { IsBackground = true, Name = "DressmakerCoop.BridgeIn" }.Start();
		}

		public bool IsClosed { get { return closed != 0; } }

		private void Upstream()
		{
			var buf = new byte[ChunkBytes];
			try {
				var stream = local.GetStream();
				int count;
				// Read returns 0 once the local peer closes its side, which ends the loop.
				while ((count = stream.Read(buf, 0, buf.Length)) > 0)
					if (!link.Send(buf, count)) break;
			} catch (System.IO.IOException) {
			} catch (ObjectDisposedException) {
			} catch (InvalidOperationException) {
			} finally { Dispose(); }
		}

		private void Downstream()
		{
			var messages = new System.Collections.Generic.List<byte[]>();
			try {
				var stream = local.GetStream();
				while (closed == 0) {
					messages.Clear();
					bool open = link.Receive(messages);
					foreach (var m in messages) stream.Write(m, 0, m.Length);
					if (!open) break;           // transport died mid-Receive; looping would spin
					// When a poll returns nothing, the thread sleeps briefly instead of spinning.
					if (messages.Count == 0) Thread.Sleep(1);
				}
			} catch (System.IO.IOException) {
			} catch (ObjectDisposedException) {
			} catch (InvalidOperationException) {
			} finally { Dispose(); }
		}

		public void Dispose()
		{
			// Only the first caller gets past here, so Closed is raised once even though both
			// threads call Dispose.
			if (Interlocked.Exchange(ref closed, 1) != 0) return;
			try { local.Close(); } catch (Exception) { }
			try { link.Close(); } catch (Exception) { }
			var handler = Closed;
			if (handler != null) { try { handler(); } catch (Exception) { } }
		}
	}
}

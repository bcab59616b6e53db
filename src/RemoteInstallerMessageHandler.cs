/*
 * Receives length-prefixed JSON messages on a named pipe named after a fresh GUID per instance. It
 * raises NewMessage for each message on a background thread started by the constructor. Dispose
 * cancels the token, whose registered callback disposes the pipe so blocked waits and reads end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;

using Brarebex.NoSpamProxy.Setup.UI.Settings;

namespace Brarebex.NoSpamProxy.Setup
{
	public sealed class RemoteInstallerMessageHandler : IDisposable, IRemoteInstallerMessageHandler
	{
		private readonly CancellationTokenSource _CancellationTokenSource = new CancellationTokenSource();

		public RemoteInstallerMessageHandler()
		{
			new Thread(ReceiveMessages)
			{
				IsBackground = true,
				Name = "Named Pipes receiver thread",
			}.Start();
		}

		private void ReceiveMessages()
		{
			// Id comes from a property initializer, which runs before the constructor body starts
			// this thread, so the pipe name is set.
			using var stream = new NamedPipeServerStream(Id.ToString(), PipeDirection.In);
			using var reader = new BinaryReader(stream);
			var cancellationToken = _CancellationTokenSource.Token;

			using var cancellationCallback = cancellationToken.Register(stream.Dispose);

			Trace.WriteLine($"Waiting for connections on pipe {Id}");
			// Serves exactly one client connection; no further connections are accepted
			// afterwards.
			stream.WaitForConnection();

			while (cancellationToken.IsCancellationRequested == false)
			{
				try
				{
					// Each frame is a 4-byte little-endian length followed by that many UTF-8 JSON
					// bytes.
					int length = reader.ReadInt32();
					var message = JsonSerializer.Deserialize<RemoteInstallerMessage>(reader.ReadBytes(length));

					NewMessage?.Invoke(this, message);
				}
				catch (OperationCanceledException)
				{
					return;
				}
				catch (EndOfStreamException)
				{
					return;
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
				}
			}
		}

		public Guid Id { get; } = Guid.NewGuid();
		public event EventHandler<RemoteInstallerMessage> NewMessage;

		public void Dispose()
		{
			_CancellationTokenSource.Cancel();
		}
	}
}

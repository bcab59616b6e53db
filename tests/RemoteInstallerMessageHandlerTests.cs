/*
 * Checks that RemoteInstallerMessageHandler keeps reading its named pipe after a message that is
 * not valid JSON, and raises NewMessage exactly once, for the valid message that follows.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

using Brarebex.NoSpamProxy.Setup.UI.Settings;

using Xunit;

namespace Brarebex.NoSpamProxy.Setup.Tests
{
	public class RemoteInstallerMessageHandlerTests
	{
		/// <summary>
		/// Frames each message as its UTF-8 byte count, which BinaryWriter writes as a four-byte
		/// int, followed by the bytes. Flush pushes the frame into the pipe at once.
		/// </summary>
		private static void Send(BinaryWriter writer, string json)
		{
			var bytes = Encoding.UTF8.GetBytes(json);
			writer.Write(bytes.Length);
			writer.Write(bytes);
			writer.Flush();
		}

		[Fact]
		public async Task NewMessage_SkipsMalformedMessageAndRaisesForTheNext()
		{
			using var handler = new RemoteInstallerMessageHandler();
			var messages = 0;
			var received = new TaskCompletionSource<RemoteInstallerMessage>();
			handler.NewMessage += (_, message) =>
			{
				messages++;
				received.TrySetResult(message);
			};

			using var client = new NamedPipeClientStream(".", handler.Id.ToString(), PipeDirection.Out);
			client.Connect(10000);
			using var writer = new BinaryWriter(client);
			Send(writer, "{ not json");
			Send(writer, "{\"Step\":\"Done\"}");

			// WhenAny with a delay caps the wait at ten seconds. A handler that stopped at the
			// malformed message fails here instead of hanging.
			Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10000)));
			Assert.NotNull(await received.Task);
			Assert.Equal(1, messages);
		}
	}
}

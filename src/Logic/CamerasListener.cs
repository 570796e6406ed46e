/*
 * Accepts TCP connections from cameras and decodes each framed record they send into a
 * MessageData, which is handed to a caller-supplied callback. StartAsync runs the accept loop and
 * starts one HandleClientAsync task per connection; each task repeatedly calls
 * ReadDataFromCameraAsync, which relies on ReceiveExactlyAsync to read fixed byte counts. Open
 * clients are tracked in a locked list so Dispose can stop the listener and close every
 * connection, which is what unblocks the accept loop and pending reads on cancellation. StartAsync
 * finishes only after all client tasks have ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    public class CamerasListener : ICamerasListener, IDisposable
    {
        private readonly ICamerasConfig config;
        private TcpListener server;
        /// <summary>
        /// Upper bound for both the whole record block and any single item, so a corrupt length
        /// cannot force a huge buffer allocation.
        /// </summary>
        private  const int MaxPayloadSize = 10 * 1024 * 1024; // 10 megabytes
        private  const int HeaderSize = 4;
        private  const int VerificationSize = 4;
        /// <summary>
        /// 4 + 8 = 12 bytes, read and discarded after the header and verification fields.
        /// </summary>
        private  const int AdditionalHeaderSize = sizeof(uint) + sizeof(ulong);

        /// <summary>
        /// Shared between the per-client tasks and Dispose, so every access is made under a lock on
        /// the list itself.
        /// </summary>
        private readonly List<TcpClient> connectedClients = new List<TcpClient>();

        public CamerasListener(ICamerasConfig config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public async Task StartAsync(Action<MessageData> action, CancellationToken token)
        {
            // Listens on all local interfaces at the configured port; the listener is kept in a
            // field so Dispose can stop it.
            server = new TcpListener(IPAddress.Any, config.PortOnListening);
            server.Start();
            Logger.Info("Server started, waiting for cameras...");

            var clientTasks = new List<Task>();

            try
            {
                while (!token.IsCancellationRequested)
                {
                    // This accept does not observe the token. Cancellation takes effect once
                    // Dispose stops the listener, which raises ObjectDisposedException or, on
                    // this runtime, SocketException here.
                    var client = await server.AcceptTcpClientAsync().ConfigureAwait(false);
                    // The handler is not awaited, so the loop goes straight back to accepting
                    // while each camera is served concurrently; its task is kept for the final
                    // wait.
                    clientTasks.Add(HandleClientAsync(client, action, token));
                }
            }
            catch (Exception ex) when (token.IsCancellationRequested && (ex is ObjectDisposedException || ex is SocketException))
            {
                Logger.Info("Server stopping due to cancellation request.");
            }
            finally
            {
                // Ensure all client tasks complete before shutting down
                await Task.WhenAll(clientTasks).ConfigureAwait(false);
                // HandleClientAsync catches every exception, so the wait above does not throw
                // because of a failing client.
                Logger.Info("Server has stopped and all client tasks are complete.");
            }
        }

        private async Task HandleClientAsync(TcpClient client, Action<MessageData> action, CancellationToken token)
        {
            // The address is captured before the stream is opened so it stays available for log
            // lines after the client is disposed.
            var address = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();

            lock (connectedClients)
            {
                connectedClients.Add(client);
            }

            try
            {
                Logger.Info($"New camera connected: {address}");

                using (client)
                using (var stream = client.GetStream())
                {
                    // The token is checked only between records; a read blocked mid-record ends
                    // when Dispose closes the client or the camera disconnects.
                    while (!token.IsCancellationRequested)
                    {
                        await ReadDataFromCameraAsync(action, address, stream).ConfigureAwait(false);
                    }
                }
            }
            catch (IOException ex)
            {
                // ReceiveExactlyAsync throws IOException when the camera closes the connection, so
                // a normal disconnect ends up here as a warning.
                Logger.Warn($"Client {address} disconnected unexpectedly: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Size-limit violations from ReadDataFromCameraAsync land here; either way the
                // loop ends, the client is disposed and removed from the list.
                Logger.Error($"Error processing data for client {address}: {ex.Message}");
            }
            finally
            {
                Logger.Info($"Client disconnected: {address}");
                lock (connectedClients)
                {
                    connectedClients.Remove(client);
                }
            }
        }

        /// <summary>
        /// Reads one record: a 4-byte header, a 4-byte verification field and a 12-byte extra
        /// header, all discarded, then a 4-byte block size followed by items of code, size and
        /// 4-byte-aligned data until the block is used up. Integers are decoded with BitConverter,
        /// so they follow the machine's byte order.
        /// </summary>
        private async Task ReadDataFromCameraAsync(Action<MessageData> action, string address, NetworkStream stream)
        {
            // Read header
            await ReceiveExactlyAsync(stream, HeaderSize);
            await ReceiveExactlyAsync(stream, VerificationSize);
            await ReceiveExactlyAsync(stream, AdditionalHeaderSize);

            var recordDataBlockSize = BitConverter.ToInt32(await ReceiveExactlyAsync(stream, 4), 0);
            if (recordDataBlockSize > MaxPayloadSize)
            {
                throw new InvalidOperationException("Payload size exceeds the limit.");
            }

            var messageData = new MessageData(address);
            // Rounds the block size up to a multiple of 4, e.g. 10 becomes (10 + 3) / 4 * 4 = 12.
            int remainingToRead = ((recordDataBlockSize + 4 - 1) / 4) * 4;

            while (remainingToRead > 0)
            {
                var dataCodeArray = await ReceiveExactlyAsync(stream, 4);
                var dataCode = BitConverter.ToInt32(dataCodeArray, 0);

                var dataSizeArray = await ReceiveExactlyAsync(stream, 4);
                var dataSize = BitConverter.ToInt32(dataSizeArray, 0);
                // Checked before ReceiveExactlyAsync allocates the buffer, so a negative or
                // oversized length ends the connection instead of allocating.
                if (dataSize < 0 || dataSize > MaxPayloadSize)
                {
                    throw new InvalidOperationException("Data size exceeds the limit.");
                }
                // Item data is padded to 4 bytes on the wire, e.g. a 5-byte value is followed by 3
                // padding bytes and read as 8.
                var paddedDataSize = ((dataSize + 4 - 1) / 4) * 4;

                // Padding stays in the array: strings lose it by trimming trailing NUL characters,
                // while image bytes are stored with any padding included.
                var dataArray = await ReceiveExactlyAsync(stream, paddedDataSize);

                // Codes come from configuration, so they are matched with guards; the first
                // matching case wins, and an unknown code's data is read and dropped.
                switch (dataCode)
                {
                    case var code when code == config.Codes.ImageOcr:
                        messageData.ImageOcr = dataArray;
                        break;
                    case var code when code == config.Codes.ImageCtx:
                        messageData.ImageCtx = dataArray;
                        break;
                    case var code when code == config.Codes.Plate:
                        messageData.Plate = Encoding.UTF8.GetString(dataArray).TrimEnd('\0');
                        break;
                    case var code when code == config.Codes.PlateString:
                        messageData.PlateString = Encoding.UTF8.GetString(dataArray).TrimEnd('\0');
                        break;
                    case var code when code == config.Codes.VehicleType:
                        messageData.VehicleType = Encoding.UTF8.GetString(dataArray).TrimEnd('\0');
                        break;
                    case var code when code == config.Codes.Date:
                        messageData.Date = Encoding.UTF8.GetString(dataArray).TrimEnd('\0');
                        break;
                    case var code when code == config.Codes.TIMEDataCode:
                        messageData.Time = Encoding.UTF8.GetString(dataArray).TrimEnd('\0');
                        break;
                    case var code when code == config.Codes.LaneId:
                        // Uses the first 4 bytes of the item; a shorter item throws, which ends
                        // the connection.
                        messageData.LaneId = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.ImagePath:
                        messageData.ImagePath = Encoding.UTF8.GetString(dataArray).TrimEnd('\0');
                        break;
                    case var code when code == config.Codes.ImageName:
                        messageData.ImageName = Encoding.UTF8.GetString(dataArray).TrimEnd('\0');
                        break;
                    case var code when code == config.Codes.In0Duration:
                        messageData.In0Duration = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.In1Duration:
                        messageData.In1Duration = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.In2Duration:
                        messageData.In2Duration = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.In3Duration:
                        messageData.In3Duration = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.In4Duration:
                        messageData.In4Duration = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.In5Duration:
                        messageData.In5Duration = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.PlateHash:
                        messageData.PlateHash = Encoding.UTF8.GetString(dataArray).TrimEnd('\0');
                        break;
                    case var code when code == config.Codes.Imageid:
                        messageData.Imageid = Encoding.UTF8.GetString(dataArray).TrimEnd('\0');
                        break;
                    case var code when code == config.Codes.OrigPlateMaxX:
                        messageData.OrigPlateMaxX = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.OrigPlateMaxY:
                        messageData.OrigPlateMaxY = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.OrigPlateMinX:
                        messageData.OrigPlateMinX = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.OrigPlateMinY:
                        messageData.OrigPlateMinY = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.TransitId:
                        messageData.TransitId = BitConverter.ToInt32(dataArray);
                        break;
                    case var code when code == config.Codes.PlateCountry:
                        messageData.PlateCountry = Encoding.UTF8.GetString(dataArray).TrimEnd('\0');
                        break;
                    case var code when code == config.Codes.OcrScore:
                        messageData.Confidence = BitConverter.ToInt32(dataArray);
                        break;
                }

                // Each item costs its 8 bytes of code and size plus padded data, e.g. 8 + 8 = 16
                // for a 5-byte value; the loop stops once the count reaches zero or below.
                remainingToRead -= 8 + paddedDataSize;
            }

            try
            {
                // Callback errors are logged and swallowed so one bad record does not drop the
                // camera connection.
                action.Invoke(messageData);
            }
            catch (Exception ex)
            {
                Logger.Warn($"An error occurred while elaborating the received data.", ex);
            }
        }

        /// <summary>
        /// Loops because ReadAsync may return fewer bytes than asked; a zero-byte read means the
        /// peer closed the stream, reported as IOException.
        /// </summary>
        private async Task<byte[]> ReceiveExactlyAsync(NetworkStream stream, int bytesToRead)
        {
            var buffer = new byte[bytesToRead];
            int bytesRead = 0;

            while (bytesRead < bytesToRead)
            {
                var currentBytesRead = await stream.ReadAsync(buffer, bytesRead, bytesToRead - bytesRead);
                if (currentBytesRead == 0)
                {
                    throw new IOException("Disconnected while reading.");
                }
                bytesRead += currentBytesRead;
            }

            return buffer;
        }

        /// <summary>
        /// Stopping the listener ends the pending accept in StartAsync, and disposing each client
        /// ends its pending read, so both loops exit; handlers removing their client in their
        /// finally block wait on this lock.
        /// </summary>
        public void Dispose()
        {
            server?.Stop();
            lock (connectedClients)
            {
                foreach (var client in connectedClients.ToArray())
                {
                    client.Dispose();
                }
                connectedClients.Clear();
            }
            server = null;
        }
    }
}

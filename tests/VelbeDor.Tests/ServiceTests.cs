/*
 * Checks two services. HttpRequestHelper.Post must deliver its JSON body to a local HttpListener
 * and throw once that listener has stopped. DeviceManager.SendVibration must refuse the hand whose
 * vibration is disabled and accept the other hand.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using VelbeDor.Models;
using VelbeDor.Services;
using Xunit;

namespace VelbeDor.Tests
{
    public class ServiceTests
    {
        [Fact]
        public async Task PostDeliversJsonAndThrowsWhenNothingListens()
        {
            var port = FreeTcpPort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The continuation reads the body and closes the response, so Post's request
            // completes. It is set up before Post, so the request has a listener waiting.
            var received = listener.GetContextAsync().ContinueWith(task =>
            {
                var body = new StreamReader(task.Result.Request.InputStream).ReadToEnd();
                task.Result.Response.Close();
                return body;
            });

            HttpRequestHelper.Post($"http://127.0.0.1:{port}/lorritra_settings", "{\"a\":1}");
            Assert.Equal("{\"a\":1}", await received);

            listener.Stop();
            // With the listener stopped, nothing accepts the connection, and any exception type
            // passes.
            Assert.ThrowsAny<Exception>(() => HttpRequestHelper.Post($"http://127.0.0.1:{port}/x", "{}"));
        }

        [Fact]
        public void VibrationIsRefusedForADisabledHand()
        {
            var deviceManager = new DeviceManager(NullLogger<DeviceManager>.Instance);
            deviceManager.SetVibrationEnable(HandType.Left, false);

            Assert.False(deviceManager.SendVibration(HandType.Left, 1, 10, 100));
            // Disabling one hand leaves the other accepting vibration.
            Assert.True(deviceManager.SendVibration(HandType.Right, 1, 10, 100));
        }

        private static int FreeTcpPort()
        {
            // Port 0 yields a free port; the listener stops at once so HttpListener can bind that
            // port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

// Stand-in for the glove input library that links the program to the SteamVR driver (the driver
// is a host program, not rebuilt here): the InputData a glove gives the driver and a named-pipe
// client per hand that carries it.
//
// Wire format: the client connects to the pipe "GloveInputLib.Left" or "GloveInputLib.Right" and
// writes one UTF-8 JSON object per line, the public fields of InputData by name, e.g.
//   {"joyX":0.5,"joyY":0,"joyButton":false,...,"pinkyCurl":0.8}\n
// Only the newest InputData is sent; values that arrive while a line is being written replace
// each other.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace GloveInputLib
{
    /// <summary>
    /// One hand's controller state for the driver. Axes and analog values are -1..1 (joystick) or
    /// 0..1 (trigger, grab, trackpad, finger curls).
    /// </summary>
    public struct InputData
    {
        public float joyX;
        public float joyY;
        public bool joyButton;
        public bool aButton;
        public bool bButton;
        public bool menu;
        public bool trgButton;
        public bool grabTouch;
        public bool trackpad_touch;
        public float trigger;
        public float grab;
        public float trackpad;
        public float thumbCurl;
        public float indexCurl;
        public float middleCurl;
        public float ringCurl;
        public float pinkyCurl;
    }

    /// <summary>
    /// Named-pipe client to the driver for one hand. Connect starts a background loop that
    /// (re)connects and writes each new InputData; Disconnect ends it.
    /// </summary>
    public sealed class GloveInputLink
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true };
        private readonly string _pipeName;
        private readonly object _sync = new object();
        private readonly SemaphoreSlim _pending = new SemaphoreSlim(0, 1);
        private InputData _latest;
        private bool _hasLatest;
        private CancellationTokenSource _cts;
        private volatile NamedPipeClientStream _pipe;

        public GloveInputLink(bool isLeft)
        {
            _pipeName = PipeName(isLeft);
        }

        /// <summary>The pipe a hand's driver side listens on.</summary>
        public static string PipeName(bool isLeft) => isLeft ? "GloveInputLib.Left" : "GloveInputLib.Right";

        /// <summary>True while the pipe to the driver is open.</summary>
        public bool IsConnected => _pipe?.IsConnected ?? false;

        /// <summary>Starts the background connection; does nothing if it already runs.</summary>
        public void Connect()
        {
            lock (_sync)
            {
                if (_cts != null) return;
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                Task.Run(() => RunAsync(token));
            }
        }

        /// <summary>Stops the background connection and closes the pipe.</summary>
        public void Disconnect()
        {
            lock (_sync)
            {
                _cts?.Cancel();
                _cts = null;
                _pipe?.Dispose();
                _pipe = null;
            }
        }

        /// <summary>Queues data for the driver; never blocks.</summary>
        public void Send(InputData data)
        {
            lock (_sync)
            {
                _latest = data;
                _hasLatest = true;
            }
            if (_pending.CurrentCount == 0)
            {
                try { _pending.Release(); } catch (SemaphoreFullException) { }
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
                try
                {
                    await pipe.ConnectAsync(token);
                    lock (_sync)
                    {
                        if (token.IsCancellationRequested) break;
                        _pipe = pipe;
                    }
                    while (!token.IsCancellationRequested)
                    {
                        await _pending.WaitAsync(token);
                        InputData data;
                        lock (_sync)
                        {
                            if (!_hasLatest) continue;
                            data = _latest;
                            _hasLatest = false;
                        }
                        byte[] line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data, JsonOptions) + "\n");
                        await pipe.WriteAsync(line, token);
                        await pipe.FlushAsync(token);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // The driver went away or is not there yet: retry shortly.
                    try { await Task.Delay(500, token); } catch (OperationCanceledException) { break; }
                }
                finally
                {
                    lock (_sync)
                    {
                        if (_pipe == pipe) _pipe = null;
                    }
                    pipe.Dispose();
                }
            }
        }
    }
}

using System.Diagnostics;
using Stubs.Receiver;
using Xunit;

namespace VelbeDor.Tests
{
    /// <summary>
    /// A serial line made of a socat pty pair, with the receiver stand-in on one end. The other
    /// end, <see cref="PcPort"/>, is the port the program opens; the test host has
    /// libptyshim.so preloaded (VelbeDor.Tests.runsettings) so that SerialPort may set DTR on it.
    /// </summary>
    public sealed class PtyFixture : IDisposable
    {
        private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("velbedor-pty-");
        private readonly Process _socat;
        private readonly List<string> _socatLog = new List<string>();

        public string PcPort { get; }
        public ReceiverStandIn Receiver { get; }

        public PtyFixture()
        {
            PcPort = Path.Combine(_dir.FullName, "pc");
            string receiverPort = Path.Combine(_dir.FullName, "receiver");
            var start = new ProcessStartInfo("socat",
                $"-d -d pty,raw,echo=0,link={PcPort} pty,raw,echo=0,link={receiverPort}")
            {
                RedirectStandardError = true,
                UseShellExecute = false
            };
            _socat = Process.Start(start);
            _socat.ErrorDataReceived += (_, e) => { lock (_socatLog) _socatLog.Add(e.Data); };
            _socat.BeginErrorReadLine();
            if (!Wait.Until(() => File.Exists(PcPort) && File.Exists(receiverPort), 5000))
            {
                Dispose();
                lock (_socatLog)
                    throw new InvalidOperationException("socat made no pty pair: " + string.Join("\n", _socatLog));
            }
            Receiver = new ReceiverStandIn(receiverPort);
        }

        public void Dispose()
        {
            Receiver?.Dispose();
            if (!_socat.HasExited)
            {
                _socat.Kill();
                _socat.WaitForExit(5000);
            }
            _socat.Dispose();
            _dir.Delete(true);
        }
    }

    /// <summary>
    /// Bounded polling for what another thread does.
    /// </summary>
    public static class Wait
    {
        public static bool Until(Func<bool> condition, int timeoutMs = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        public static void Assert(Func<bool> condition, string what, int timeoutMs = 3000)
        {
            Xunit.Assert.True(Until(condition, timeoutMs), "timed out waiting for " + what);
        }
    }
}

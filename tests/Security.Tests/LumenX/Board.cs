using System;
using System.IO;
using System.Threading;
using AlbeRo.LumenX.Fpga;
using AlbeRo.LumenX.LinuxHardware;

namespace Security.Tests.LumenX
{
    /// <summary>
    /// Reads and pokes the stand-in nodes and IIO files behind the libraries, and joins the
    /// interposer the way the host does (once per process, as InterposerControl.Instance is).
    /// </summary>
    internal static class Board
    {
        public const string ShiftChainNode = "/dev/fenbeno_mmap_shiftchain0";
        public const string QuadDac = "/sys/bus/iio/devices/iio:device1/out_voltage0_raw";

        private static readonly Lazy<InterposerControl> _interposer = new Lazy<InterposerControl>(() =>
        {
            var hw = new LinuxDutProvider();
            InterposerControl.InterposerControlHardware = new ShiftChain(hw.GetHardwareShiftChainControl(), InterposerControl.InterposerTotalShiftChainLength / 8);
            return InterposerControl.Instance;
        });

        public static InterposerControl Interposer => _interposer.Value;

        public static IShiftChain Chain => InterposerControl.InterposerControlHardware;

        public static uint ReadWord(string node, int word)
        {
            using (var f = new FileStream(node, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var b = new byte[4];
                f.Seek(word * 4, SeekOrigin.Begin);
                f.Read(b, 0, 4);
                return BitConverter.ToUInt32(b, 0);
            }
        }

        public static void WriteWord(string node, int word, uint value)
        {
            using (var f = new FileStream(node, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                f.Seek(word * 4, SeekOrigin.Begin);
                f.Write(BitConverter.GetBytes(value), 0, 4);
            }
        }

        public static uint ReadIio(string file) => uint.Parse(File.ReadAllText(file).Trim());

        public static void WriteIio(string file, int value) => File.WriteAllText(file, value.ToString());

        /// <summary>Runs action on a thread of its own until the returned handle is disposed. A file
        /// caught half written is read again on the next pass.</summary>
        public static IDisposable Background(Action action)
        {
            var stop = new CancellationTokenSource();
            var thread = new Thread(() => { while (!stop.IsCancellationRequested) { try { action(); } catch (FormatException) { } Thread.Sleep(1); } });
            thread.Start();
            return new Stopper(() => { stop.Cancel(); thread.Join(); });
        }

        private class Stopper : IDisposable
        {
            private readonly Action _stop;
            public Stopper(Action stop) { _stop = stop; }
            public void Dispose() => _stop();
        }
    }
}

using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BraleLio.Tests
{
    /// <summary>
    /// What the window tests share: pumping the UI thread, reaching Form1's private members,
    /// and reading the DMX frame the FTDI stand-in keeps.
    /// </summary>
    static class TestSupport
    {
        /// <summary>Runs the UI thread's messages until done() holds or ms have passed.</summary>
        public static bool Pump(Func<bool> done, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                if (done())
                    return true;
                Thread.Sleep(10);
            }
            return done();
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static Control Control(Control parent, string name)
        {
            return parent.Controls.Find(name, true).Single();
        }

        public static bool FrameHas(int channel, params byte[] values)
        {
            byte[] frame = FtdiInterop.LastFrame;
            return frame.Length == 513 && frame.Skip(channel).Take(values.Length).SequenceEqual(values);
        }
    }
}

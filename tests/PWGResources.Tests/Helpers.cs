using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using PWGGlobals;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    /// <summary>A new empty folder under the system's temp folder</summary>
    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pwgtest-" + Guid.NewGuid().ToString("N").Replace('4', 'g'));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void PutBE(byte[] buf, int offset, uint value, int size)
    {
        for (int i = 0; i < size; i++)
            buf[offset + i] = (byte)(value >> (8 * (size - 1 - i)));
    }

    public static byte[] Filled(int size, byte value)
    {
        byte[] buf = new byte[size];
        for (int i = 0; i < size; i++) buf[i] = value;
        return buf;
    }

    /// <summary>Makes the next MakeSignature sign again, as after its three minutes</summary>
    public static void ForgetSignature()
    {
        typeof(StaticGlobals).GetField("lastTimeStamp", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
    }

    static readonly BlockingCollection<Action> guiWork = new BlockingCollection<Action>();

    static Helpers()
    {
        Thread gui = new Thread(() => { foreach (Action work in guiWork.GetConsumingEnumerable()) work(); });
        gui.IsBackground = true;
        gui.SetApartmentState(ApartmentState.STA);
        gui.Start();
    }

    /// <summary>Runs a test body on the one thread that creates and shows the forms, as the program's UI thread does</summary>
    public static void OnGui(Action body)
    {
        Exception failure = null;
        using (ManualResetEventSlim done = new ManualResetEventSlim())
        {
            guiWork.Add(() => { try { body(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
            done.Wait();
        }
        if (failure != null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }
}

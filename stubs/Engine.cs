// Plain stand-ins of the native engine (SharpKmy: window, renderer, sound), its VR device and
// the game itself (Yukar.Engine), only the members that the player calls. The game window is
// a real Windows Forms form; nothing is rendered or played, so each member without an effect
// that can be seen here writes one line naming itself and its arguments (see Logger.Write).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Yukar.Common;
using Yukar.Common.GameData;

namespace SharpKmy
{
    public static class Entry
    {
        private static Form window;
        private static string title = "";
        private static readonly Queue<uint> errors = new Queue<uint>();

        public static void setWindowTitle(string text)
        {
            title = text;
            if (window != null)
            {
                window.Text = text;
            }
        }

        public static IntPtr createGameWindow(int x, int y, int w, int h, bool english)
        {
            Logger.Write($"createGameWindow({x}, {y}, {w}, {h}, english: {english})");
            window = new Form { Text = title, ClientSize = new Size(w, h) };
            if (x >= 0 && y >= 0)
            {
                window.StartPosition = FormStartPosition.Manual;
                window.Location = new Point(x, y);
            }
            return window.Handle;
        }

        public static void fullScreenMode(bool on)
        {
            Logger.Write($"fullScreenMode({on})");
            if (on)
            {
                window.FormBorderStyle = FormBorderStyle.None;
                window.StartPosition = FormStartPosition.Manual;
                window.Bounds = Screen.PrimaryScreen.Bounds;
            }
        }

        public static unsafe char* getOpenGLVersion()
        {
            var forced = Environment.GetEnvironmentVariable("MESA_GL_VERSION_OVERRIDE");
            return (char*)Marshal.StringToHGlobalUni(forced != null ? forced + " Mesa" : "4.6.0");
        }

        public static bool initialize(string serialId)
        {
            Logger.Write($"initialize(serialId: \"{serialId}\")");
            if (window.ClientSize.Width <= 0 || window.ClientSize.Height <= 0)
            {
                Logger.Write($"initialize failed: the game window has no area ({window.ClientSize.Width}x{window.ClientSize.Height})");
                return false;
            }
            if (!Directory.Exists("/dev/snd"))
            {
                errors.Enqueue(0xf0000001);
            }
            return true;
        }

        public static uint popLastError()
        {
            return errors.Count == 0 ? 0 : errors.Dequeue();
        }

        public static void run()
        {
            Logger.Write("run()");
            Application.Run(window);
        }

        public static void finalize()
        {
            Logger.Write("finalize()");
            window.Dispose();
        }

        public static void setWindowAspect(float aspect) => Logger.Write($"setWindowAspect({aspect})");
        public static void setHookMenuEvent() => Logger.Write("setHookMenuEvent()");
        public static void setHookCloseEvent() => Logger.Write("setHookCloseEvent()");
        public static void setEnableVirtualPad(bool enable) => Logger.Write($"setEnableVirtualPad({enable})");
        public static void setUseVirtualPad(bool use) => Logger.Write($"setUseVirtualPad({use})");
        public static void setWindowIcon(int icon) => Logger.Write($"setWindowIcon({icon})");
        public static void setAudioSamplingRate(int rate) => Logger.Write($"setAudioSamplingRate({rate})");
        public static void enableVSync(bool onOff) => Logger.Write($"enableVSync({onOff})");
    }
}

namespace SharpKmyGfx
{
    public static class GameView
    {
        public static void useAsyncCommandExec() => Yukar.Common.Logger.Write("useAsyncCommandExec()");
    }
}

namespace SharpKmyVr
{
    public static class Func
    {
        private static bool ready;

        public static void Init()
        {
            Yukar.Common.Logger.Write("Init()");
            ready = true;
        }

        public static bool IsReady() => ready;

        public static void Exit()
        {
            Yukar.Common.Logger.Write("Exit()");
            ready = false;
        }
    }
}

namespace SharpKmyBase
{
    public static class StdResourceServer
    {
        public static ushort dataVersionNo;

        /// <summary>Leaves the data as it is: this stand-in has no decoder.</summary>
        public static void CheckData(byte[] data, bool write) => Yukar.Common.Logger.Write($"CheckData({data.Length} bytes, {write})");
    }
}

namespace Yukar.Engine
{
    public static class Graphics
    {
        public static void setMaximumResolution() => Logger.Write("setMaximumResolution()");
        public static void ClearResourceServer() => Logger.Write("ClearResourceServer()");
        public static void AddResourceDir(string dir) => Logger.Write($"AddResourceDir({dir})");
    }

    public static class Shader
    {
        public static void addSystemShaders(string dir) => Logger.Write($"addSystemShaders({dir})");
        public static void addBuiltinShaders(string dir) => Logger.Write($"addBuiltinShaders({dir})");
    }

    public class Task
    {
        public static void addTask(Task task) => Logger.Write($"addTask({task.GetType().Name})");
    }

    public class HwndGetter
    {
        public IntPtr Handle;
    }

    /// <summary>The game: it starts with the SystemData defaults that the player set.</summary>
    public class GameMain : Task
    {
        public HwndGetter hwndGetter = new HwndGetter();

        public GameMain(bool skipOpening)
        {
            Logger.Write($"GameMain(skipOpening: {skipOpening}) bgmVolume: {SystemData.sDefaultBgmVolume}, seVolume: {SystemData.sDefaultSeVolume}, jumpAvailable: {SystemData.sDefaultJumpAvailable}");
        }

        public void Release() => Logger.Write("Release()");
    }
}

namespace Yukar.Engine.Properties
{
    public static class Resources
    {
        public static string str_Error_GraphicError =>
            System.Threading.Thread.CurrentThread.CurrentUICulture.Name == "ja" ? "グラフィック初期化エラー" : "Graphics initialization error";
    }
}

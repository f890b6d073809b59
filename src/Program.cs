/*
 * Starts the game player: it reads command-line switches, checks the runtime and the game folder,
 * loads the game catalog, opens and sets up the engine window, runs the engine loop, and then
 * tears everything down. Main wraps doApplication, which does almost all of this in one fixed
 * order. Several engine settings are static, and the order matters because some steps read the
 * current directory: the game folder for validation and catalog loading, then the player folder
 * for window setup, then the game folder again for the run. When the /TMP= switch is given, the
 * data root and working folder come from that switch, and the process ends by starting the
 * launcher again to clean up.
 */
using Microsoft.Win32;
using SharpKmyBase;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Yukar.Common;
using Yukar.Common.GameData;
using Yukar.Common.Resource;
using Yukar.Common.Rom;
using Yukar.Engine;
using Yukar.Player.Properties;
using static SharpKmy.Entry;

namespace Yukar.Player
{
    /// <summary>
    /// Static entry point; all its state is static and lives for the whole process.
    /// </summary>
    public static class Program
    {
        private const string SETTINGS_FILENAME = "settings.dat";

        private const string DATAPACK_FILENAME = "data.sgbpack";

        /// <summary>
        /// Filled only from the /TMP= switch; when that switch is absent, isLaunchedByLauncher
        /// stays false and the other fields are unused.
        /// </summary>
        private struct LaunchInfo {
            public bool isLaunchedByLauncher;
            public string launchDir;
            public string launchExe;
            public string tempDir;
            public ushort dataVersion;
        }

        /// <summary>
        /// Kept in a static field so the Icon whose Handle is given to setWindowIcon stays
        /// reachable while the window exists.
        /// </summary>
        private static Icon myIcon;

        /// <summary>
        /// Set to true only when the reported OpenGL version is above 4.0.
        /// </summary>
        public static bool enableGlFinish = false;

        /// <summary>
        /// Returns true only if the folder holds an SGS or SGM catalog whose ROM loads and contains
        /// game settings.
        /// </summary>
        internal static bool isSgbProject(string dir)
        {
            var fileType = Catalog.getFileTypeFromFolder(dir, false);
            if ((fileType != Catalog.FileType.SGS) && (fileType != Catalog.FileType.SGM))
            {
                return false;
            }

            // Builds the ROM file name from the detected file type and the GameSettings type,
            // inside the same folder.
            var romPath = Path.Combine(dir, Catalog.getRomFileName(fileType, typeof(GameSettings)));
            if (!Util.file.exists(romPath))
            {
                return false;
            }

            var stream = Util.getFileStream(romPath);
            var temp = new Catalog(false);
            // This static flag is set before loading and is not reset afterwards, so it stays true
            // for the rest of the process.
            Catalog.sEngineMode = true;
            try
            {
                // If load throws, the finally block still closes the stream and the exception goes
                // up to the caller.
                temp.load(stream, Catalog.OVERWRITE_RULES.ABSOLUTE, false);
            }
            finally
            {
                stream.Close();
            }

            // A catalog that loads but has no game settings is still rejected.
            if (temp.getGameSettings() == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks for a Release value under the v4 Full setup key in the 32-bit view of HKLM; that
        /// value exists from .NET 4.5 onward, so a missing key or a missing value gives false.
        /// </summary>
        private static bool isDotNet45Over()
        {
            const string clrKeyPath = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\";
            using (RegistryKey rkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(clrKeyPath))
            {
                if (rkey != null && rkey.GetValue("Release") != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// WinForms message boxes run on this thread, so it needs the single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            SharpKmyGfx.GameView.useAsyncCommandExec();
            try
            {
                doApplication();
            }
            catch (Exception e)
            {
                // Last-resort handler; any exception that doApplication itself lets escape is
                // shown with its stack trace.
                System.Windows.Forms.MessageBox.Show(e.Message + "\n" + e.StackTrace);
            }
        }


        /// <summary>
        /// Runs the whole player lifetime: argument parsing, checks, window and engine setup, the
        /// run loop and shutdown.
        /// </summary>
        private static unsafe void doApplication()
        {
            try
            {
                // Any UI culture not starting with "ja" falls back to "en"; for example "ja-JP" is
                // kept as it is and "de-DE" becomes "en".
                var langName = Thread.CurrentThread.CurrentUICulture.Name;
                if (!langName.StartsWith("ja"))
                {
                    langName = "en";
                }

                {
                    // The first element is the executable path, which matches none of the prefixes
                    // below.
                    var commands = Environment.GetCommandLineArgs();

                    var windowX = -1;
                    var windowY = -1;

                    var skipOpening = false;
                    {
                        var launchInfo = new LaunchInfo();
                        // Switches are applied in order, so a later one wins; "/L=EN /L=JP" ends
                        // as "ja".
                        foreach (var cmd in commands)
                        {
                            if (cmd.StartsWith("/L=EN"))
                            {
                                langName = "en";
                            }
                            else if (cmd.StartsWith("/L=JP"))
                            {
                                langName = "ja";
                            }
                            else if (cmd.StartsWith("/W="))
                            {
                                // "/W=100,200" splits into "/W", "100", "200", which gives windowX
                                // 100 and windowY 200; a non-numeric value throws and is caught by
                                // the outer handler.
                                var prm = cmd.Split(new char[] { '=', ',' });
                                windowX = int.Parse(prm[1]);
                                windowY = int.Parse(prm[2]);
                            }
                            else if (cmd.StartsWith("/TMP="))
                            {
                                // Fields are positional: "/TMP=dir|exe|tmp|3" gives launchDir
                                // "dir", launchExe "exe", tempDir "tmp" and dataVersion 3.
                                var prm = cmd.Split(new char[] { '=', '|' });
                                launchInfo.isLaunchedByLauncher = true;
                                launchInfo.launchDir = prm[1];
                                launchInfo.launchExe = prm[2];
                                launchInfo.tempDir = prm[3];
                                launchInfo.dataVersion = ushort.Parse(prm[4]);
                            }
                            else if(cmd.StartsWith("/Skip"))
                            {
                                skipOpening = true;
                            }
                        }
                        
                        // Set before any Resources string is read, so every message below comes in
                        // the chosen language.
                        Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(langName, false);
                        // When this check fails, no window is created and control goes straight to
                        // the temp cleanup below.
                        if (!isDotNet45Over())
                        {
                            System.Windows.Forms.MessageBox.Show(Resources.str_Error_DotNetError);
                        }
                        else
                        {
                            // Default player folder: the parent of the executable's folder.
                            string myDir = System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar + ".." ;
                            string rootPath = null;

                            //  保存先のディレクトリ作成
                            Config.Initialize(Path.Combine(Path.Combine(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Resources.str_CompanyFolderName), Resources.str_ConfigFolderName), Resources.str_ConfigFileName), Resources.Config);

                            Yukar.Engine.Graphics.setMaximumResolution();

                            // In launcher mode the data root gets a trailing separator, the
                            // working directory moves to the temp folder, and that temp folder
                            // becomes the player folder used for shaders, DLC and system
                            // resources.
                            if (launchInfo.isLaunchedByLauncher) {
                                Common.GameDataManager.dataPath = rootPath = launchInfo.launchDir + Path.DirectorySeparatorChar;
                                
                                SharpKmyBase.StdResourceServer.dataVersionNo = launchInfo.dataVersion;
                                Util.file.skipUnexistedFiles = true;
                                
                                Directory.SetCurrentDirectory(launchInfo.tempDir);

                                myDir = launchInfo.tempDir;
                            }

                            // Captured after any launcher-mode switch; this folder is validated
                            // now and becomes the working directory again just before the run.
                            var currentDir = Directory.GetCurrentDirectory();

                            if (!isSgbProject(currentDir))
                            {
                                System.Windows.Forms.MessageBox.Show(Resources.str_Error_IsNotSgbProject);
                                return;
                            }

                            Shader.addSystemShaders(myDir);
                            Shader.addBuiltinShaders(myDir);

                            Catalog.sDlcDir = myDir + "\\contents\\dlc";

                            Catalog.createDlcList();

                            Catalog.sSystemResourceDir = myDir + "\\lib\\sysresource\\";

                            // Loaded while the working directory is still the game folder; it
                            // changes to the player folder only afterwards.
                            var catalog = new Catalog(false);
                            catalog.load();

                            SystemData.sDefaultBgmVolume = catalog.getGameSettings().defaultBgmVolume;
                            SystemData.sDefaultSeVolume = catalog.getGameSettings().defaultSeVolume;
                            // Jumping counts as available only when jumpPower is positive; 0 gives
                            // false.
                            SystemData.sDefaultJumpAvailable = catalog.getGameSettings().controlSettings.jumpPower > 0;

                            if (catalog.getGameSettings() != null)
                            {
                                setWindowTitle(catalog.getGameSettings().name);
                            }

                            Directory.SetCurrentDirectory(myDir);

                            setHookMenuEvent();

                            SharpKmyGfx.GameView.useAsyncCommandExec();
                            var w = catalog.getGameSettings().screenWidth;
                            var h = catalog.getGameSettings().screenHeight;
                            // Position -1,-1 is passed when no /W= switch was given; the last
                            // argument is true only for English.
                            var hWnd = createGameWindow(windowX, windowY, w, h, langName == "en");
                            // For example 1280 by 720 gives an aspect of about 1.778.
                            setWindowAspect((float)w / h);

                            // A game wider than the primary screen starts in full screen; for
                            // example 1920 on a 1366-pixel-wide screen.
                            if (w > System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width)
                            {
                                fullScreenMode(true);
                            }

                            var gameSettings = catalog.getGameSettings();
                            var config = Config.Instance;
                            // The game setting decides whether the virtual pad can exist, and the
                            // user config decides whether it is used.
                            setEnableVirtualPad(gameSettings.visibleVirtualPad);
                            setUseVirtualPad(config.IsUseVirtualPad);
                            // A game that allows the pad is narrowed to the user's choice; a game
                            // that forbids it stays false.
                            if (gameSettings.visibleVirtualPad)
                            {
                                gameSettings.visibleVirtualPad = config.IsUseVirtualPad;
                            }

                            if (gameSettings != null)
                            {
                                if (gameSettings.vrEnabled)
                                {
                                    SharpKmyVr.Func.Init();
                                }
                            }

                            // For example "4.6.0 NVIDIA" splits into "4", "6" and "0 NVIDIA",
                            // giving major 4 and minor 6. A component that fails to parse becomes
                            // 0, and 99 remains only when a component is absent.
                            var openGlVersions = new string(SharpKmy.Entry.getOpenGLVersion()).Split('.');
                            var openGlMajor = 99;
                            var openGlMinor = 99;
                            if (openGlVersions != null)
                            {
                                if (openGlVersions.Length >= 1) {
                                    int.TryParse(openGlVersions[0], out openGlMajor);
                                }

                                if (openGlVersions.Length >= 2) {
                                    int.TryParse(openGlVersions[1], out openGlMinor);
                                }
                            }

                            // 4.0 gives false, 4.1 gives true and 3.3 gives false.
                            if ((openGlMajor > 4) || (openGlMajor == 4 && openGlMinor > 0)) {
                                Program.enableGlFinish = true;
                            }

                            var aborted = false;
                            // Skipped entirely with /Skip. Otherwise it exits at once for major 3
                            // or higher; below that, Abort stops startup, Ignore continues, and
                            // Retry loops with the same version values, so the dialog appears
                            // again.
                            while (!skipOpening) {
                                if (openGlMajor >= 3)
                                {
                                    break;
                                }

                                var result = System.Windows.Forms.MessageBox.Show(Resources.str_Error_OpenGLError, "Error",
                                System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore );
                                if (result == System.Windows.Forms.DialogResult.Abort)
                                {
                                    aborted = true;
                                    break;
                                }
                                if ( result == System.Windows.Forms.DialogResult.Retry)
                                {
                                    continue;
                                }
                                if (result == System.Windows.Forms.DialogResult.Ignore )
                                {
                                    break;
                                }
                            }

                            if (!aborted)
                            {
                                setHookCloseEvent();

                                try
                                {
                                    // If the icon cannot be extracted, the ArgumentException is
                                    // ignored and startup goes on.
                                    myIcon = new Icon(System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName), 16, 16);
                                    setWindowIcon((int)myIcon.Handle);
                                }
                                catch (System.ArgumentException)
                                { }

                                // rootPath is null unless the player was started by the launcher.
                                Logger.Initialize(includingStream: true, path: rootPath);

                                setAudioSamplingRate(44100);
                                // On failure the user can open the log; the game is not run and
                                // control falls through to the temp cleanup.
                                if (!initialize(serialId: ""))
                                {
                                    if (System.Windows.Forms.DialogResult.Yes == System.Windows.Forms.MessageBox.Show(Resources.str_Error_InitializeError, "",
                                    System.Windows.Forms.MessageBoxButtons.YesNo))
                                    {
                                        Logger.openLog();
                                    }
                                }
                                else
                                {
                                    // VSync is turned off only when VR is ready.
                                    if (SharpKmyVr.Func.IsReady())
                                    {
                                        enableVSync(false);
                                    }
                                    else
                                    {
                                        enableVSync(onOff: true);
                                    }

                                    var gameMain = new GameMain(skipOpening);
                                    gameMain.hwndGetter.Handle = hWnd;

                                    // Drains the engine's error queue until it returns 0; only the
                                    // code checked below produces a message, and other codes are
                                    // dropped.
                                    while (true)
                                    {
                                        var lastError =  popLastError();
                                        if (lastError == 0)
                                        {
                                            break;
                                        }

                                        if (lastError == 0xf0000001)
                                        {
                                            System.Windows.Forms.MessageBox.Show(Resources.str_Error_SoundDeviceNotFound);
                                        }
                                    }

                                    Task.addTask(gameMain);

                                    // Resources are looked up relative to the game folder again,
                                    // replacing the servers added earlier.
                                    Directory.SetCurrentDirectory(currentDir);
                                    Yukar.Engine.Graphics.ClearResourceServer();
                                    Yukar.Engine.Graphics.AddResourceDir("./");
                                    run();

                                    // Teardown after run returns: VR exit, game release, logger
                                    // shutdown and then engine shutdown.
                                    if (SharpKmyVr.Func.IsReady())
                                    {
                                        SharpKmyVr.Func.Exit();
                                    }

                                    gameMain.Release();

                                    Logger.finalize();

                                    finalize();
                                }
                            }
                        }

                        // Reached after normal exit, a failed .NET check, an Abort or an engine
                        // start failure.
                        if (launchInfo.isLaunchedByLauncher)
                        {
                            deleteTemp(launchInfo.launchExe, launchInfo.tempDir);
                        }
                    }
                }
            }
            catch (SEHException se)
            {
                // Native exceptions from the graphics layer get their own dialog title.
                System.Windows.Forms.MessageBox.Show(se.Message, Yukar.Engine.Properties.Resources.str_Error_GraphicError);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Reads the whole file into a buffer, hands it to StdResourceServer.CheckData, and writes
        /// the same buffer back over the file, so whatever CheckData leaves in it becomes the new
        /// file content.
        /// </summary>
        private static void  CheckData(string inFilePath)
        {
            byte[] csum;
            using (var file = File.OpenRead(inFilePath))
            {
                csum = new byte[file.Length];
                file.Read(csum, 0, (int)file.Length);
                StdResourceServer.CheckData(csum, false);
            }
            File.WriteAllBytes(inFilePath, csum);
        }

        /// <summary>
        /// Starts the launcher with a /CLEAN= switch that holds the temp folder in quotes; any
        /// double quotes in the path are removed so it stays one quoted argument.
        /// </summary>
        private static void deleteTemp(string launchExe, string tempDir) {
            var safeDir = tempDir == null ? null : tempDir.Replace("\"", "");
            System.Diagnostics.Process.Start(launchExe, "/CLEAN=\"" + safeDir + "\"");
        }
    }
}

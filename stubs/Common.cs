// Small working replacement of the game data library (Yukar.Common), with the user config
// and the log: only the members that the player calls. A game folder holds its rom files as
// text: a line "[GameSettings]" starts an item and "field=value" lines set its fields
// ("controlSettings.jumpPower=1" reaches into a nested one); README shows an example.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Yukar.Common.Resource;
using Yukar.Common.Rom;

namespace Yukar.Common
{
    public class Catalog
    {
        public enum FileType { NONE, SGS, SGM }

        public enum OVERWRITE_RULES { ABSOLUTE }

        public static bool sEngineMode;
        public static string sDlcDir;
        public static string sSystemResourceDir;
        public static List<string> sDlcList = new List<string>();

        private readonly bool strict;
        private GameSettings gameSettings;

        /// <param name="strict">true: an unknown item or field is an error; false: it is skipped.</param>
        public Catalog(bool strict)
        {
            this.strict = strict;
        }

        /// <summary>SGS or SGM when the folder holds a *.sgs or *.sgm file, else NONE.</summary>
        public static FileType getFileTypeFromFolder(string dir, bool recursive)
        {
            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (var type in new[] { FileType.SGS, FileType.SGM })
            {
                if (Directory.GetFiles(dir, "*." + type.ToString().ToLowerInvariant(), option).Length > 0)
                {
                    return type;
                }
            }
            return FileType.NONE;
        }

        /// <summary>The file in a folder of the given type that holds the rom of romType, e.g. GameSettings.sgs.</summary>
        public static string getRomFileName(FileType fileType, Type romType)
        {
            return romType.Name + "." + fileType.ToString().ToLowerInvariant();
        }

        public static void createDlcList()
        {
            sDlcList.Clear();
            if (Directory.Exists(sDlcDir))
            {
                sDlcList.AddRange(Directory.GetDirectories(sDlcDir));
            }
        }

        public GameSettings getGameSettings()
        {
            return gameSettings;
        }

        /// <summary>Loads the game folder in the current directory.</summary>
        public void load()
        {
            var type = getFileTypeFromFolder(Directory.GetCurrentDirectory(), false);
            load(Util.getFileStream(getRomFileName(type, typeof(GameSettings))), OVERWRITE_RULES.ABSOLUTE, true);
        }

        /// <summary>Reads the items of a rom file; with ABSOLUTE a loaded item replaces the one held.</summary>
        public void load(Stream stream, OVERWRITE_RULES rule, bool closeStream)
        {
            var reader = new StreamReader(stream);
            object item = null;
            string line;
            for (var lineNo = 1; (line = reader.ReadLine()) != null; lineNo++)
            {
                line = line.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var type = typeof(GameSettings).Assembly.GetType(typeof(GameSettings).Namespace + "." + line.Trim('[', ']'));
                    item = type == null ? null : Activator.CreateInstance(type);
                    if (item == null && strict)
                    {
                        throw new InvalidDataException("unknown item at line " + lineNo + ": " + line);
                    }
                    if (item is GameSettings settings)
                    {
                        gameSettings = settings;
                    }
                }
                else if (line.IndexOf('=') is var at && at >= 0 && item != null)
                {
                    var target = item;
                    var names = line.Substring(0, at).Trim().Split('.');
                    for (var i = 0; target != null && i < names.Length; i++)
                    {
                        var field = target.GetType().GetField(names[i]);
                        if (field == null)
                        {
                            target = null;
                        }
                        else if (i < names.Length - 1)
                        {
                            target = field.GetValue(target);
                        }
                        else
                        {
                            field.SetValue(target, Convert.ChangeType(line.Substring(at + 1).Trim(), field.FieldType, CultureInfo.InvariantCulture));
                        }
                    }
                    if (target == null && strict)
                    {
                        throw new InvalidDataException("unknown field at line " + lineNo + ": " + line);
                    }
                }
            }
            if (closeStream)
            {
                stream.Close();
            }
        }
    }

    public static class GameDataManager
    {
        public static string dataPath;
    }

    /// <summary>The user's config file: "key=value" lines.</summary>
    public class Config
    {
        public static Config Instance { get; private set; }

        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public bool IsUseVirtualPad
        {
            get { return values.TryGetValue("UseVirtualPad", out var value) && value == "1"; }
        }

        public static void Initialize(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path))
            {
                File.WriteAllText(path, text);
            }
            Instance = new Config();
            foreach (var line in File.ReadAllLines(path))
            {
                var at = line.IndexOf('=');
                if (at > 0)
                {
                    Instance.values[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
        }
    }

    /// <summary>The log: lines go to standard output until Initialize opens a log file.</summary>
    public static class Logger
    {
        private static bool toStdout = true;
        private static StreamWriter file;
        private static string filePath;

        /// <param name="includingStream">whether lines still go to standard output as well.</param>
        public static void Initialize(bool includingStream, string path)
        {
            toStdout = includingStream;
            filePath = Path.Combine(path ?? Directory.GetCurrentDirectory(), "log.txt");
            file = new StreamWriter(filePath) { AutoFlush = true };
        }

        public static void Write(string line)
        {
            if (toStdout)
            {
                Console.WriteLine(line);
            }
            file?.WriteLine(line);
        }

        /// <summary>Shows the log's text in a window, since there is no file opener here.</summary>
        public static void openLog()
        {
            using (var form = new Form { Text = filePath, Width = 640, Height = 400 })
            {
                form.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = File.ReadAllText(filePath) });
                form.ShowDialog();
            }
        }

        public static void finalize()
        {
            file?.Close();
            file = null;
        }
    }
}

namespace Yukar.Common.Resource
{
    public static class Util
    {
        public static class file
        {
            /// <summary>Whether a missing file is skipped (read as empty) instead of an error.</summary>
            public static bool skipUnexistedFiles;

            public static bool exists(string path)
            {
                return File.Exists(path);
            }
        }

        public static Stream getFileStream(string path)
        {
            if (!File.Exists(path) && file.skipUnexistedFiles)
            {
                return Stream.Null;
            }
            return File.OpenRead(path);
        }
    }
}

namespace Yukar.Common.Rom
{
    public class GameSettings
    {
        public string name = "";
        public int screenWidth;
        public int screenHeight;
        public int defaultBgmVolume;
        public int defaultSeVolume;
        public bool visibleVirtualPad;
        public bool vrEnabled;
        public ControlSettings controlSettings = new ControlSettings();
    }

    public class ControlSettings
    {
        public float jumpPower;
    }
}

namespace Yukar.Common.GameData
{
    public static class SystemData
    {
        public static int sDefaultBgmVolume;
        public static int sDefaultSeVolume;
        public static bool sDefaultJumpAvailable;
    }
}

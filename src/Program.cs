/*
 * Runs an external command-line tool, named in the application configuration, to detect a USB
 * device and write a firmware file to it, and shows the progress in a WPF window. MainWindow
 * builds the tool's arguments from the configured vendor and product IDs and starts the tool
 * through CmdLineWrapper on a background task. Each line of the tool's standard output goes to a
 * stage-by-stage parser that returns null to keep reading, false to stop with failure, or true for
 * success. Flash refuses to run until a detection run has set IsDeviceConnected, which only the
 * detection parser does. Runs never overlap, because both commands return early while the previous
 * task is still running.
 */
using System;
using System.IO;
using System.Configuration;
using System.Windows;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Data;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Linq.Expressions;

namespace SQ816FWUpdater
{
    #region App
    public partial class App : Application
    {
        /// <summary>
        /// Cache for FlashToolName. If the config key is missing it stays null, so the lookup is
        /// repeated on every get.
        /// </summary>
        private static String _FlashToolName;

        /// <summary>
        /// filename of the tool used to flash the device (with or without path, but not with parameters)
        /// </summary>
        public static String FlashToolName
        {
            get
            {
                if (_FlashToolName == null)
                {
                    // Read once on first access. Later edits to the loaded configuration are not
                    // seen after a non-null value is cached.
                    _FlashToolName =
                        ConfigurationManager.AppSettings.Get("FlashToolName");
                }

                return _FlashToolName;
            }
        }

        private static String _ExtraArgument;

        /// <summary>
        /// Extra argument passed first to the flash tool
        /// </summary>
        public static String ExtraArgument
        {
            get
            {
                if (_ExtraArgument == null)
                {
                    // A missing key becomes "", so the value is cached after the first read and
                    // callers never see null.
                    _ExtraArgument =
                        ConfigurationManager.AppSettings.Get("ExtraArgument") ??
                        "";
                }

                return _ExtraArgument;
            }
        }

        /// <summary>
        /// USB: Vendor ID
        /// </summary>
        public static String vid
        {
            get
            {
                // Not cached: read from AppSettings on every access, and null if the key is
                // absent.
                return ConfigurationManager.AppSettings.Get("vid");
            }
        }

        /// <summary>
        /// USB: Product ID
        /// </summary>
        public static String pid
        {
            get
            {
                return ConfigurationManager.AppSettings.Get("pid");
            }
        }

        /// <summary>
        /// The single command line argument, if exactly one was given
        /// </summary>
        public static String Arg { get; private set; }

        private void Application_Startup(Object sender,
                                         StartupEventArgs e)
        {
            // Only a single argument is kept. With zero arguments, or with two or more, Arg is
            // null and no file is preselected.
            Arg = e.Args.Length == 1 ? e.Args[0] : null;
        }
    }
    #endregion

    #region CmdLineWrapper
    /// <summary>
    /// Starts a console program with redirected output and exposes its streams. Proc and the stream
    /// and exit-code accessors are usable only after Run has returned true.
    /// </summary>
    class CmdLineWrapper
    {
        public Process Proc { get; private set; }
        public StreamReader StdOut { get { return Proc.StandardOutput; } }
        public StreamReader StdErr { get { return Proc.StandardError; } }
        public Int32 ExitCode { get { return Proc.ExitCode; } }

        private String Program, Args;

        public CmdLineWrapper(String program, IEnumerable<String> args)
        {
            Program = program;
            // Arguments are joined with single spaces and not quoted, so any argument with spaces
            // must be quoted by the caller (MainWindow uses Quote for the file path).
            Args = String.Join(" ", args);
        }

        public CmdLineWrapper(String program, params String[] args)
            : this(program, args.AsEnumerable())
        {
        }

        /// <summary>
        /// Returns false instead of throwing if the process cannot be started, for example when the
        /// tool file is missing. Proc is then left unset.
        /// </summary>
        public Boolean Run()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(Program, Args);
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                // Redirecting standard output and error requires UseShellExecute to be false.
                // CreateNoWindow hides the console window.
                startInfo.UseShellExecute = false;
                Proc = Process.Start(startInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
    #endregion

    #region VisConverter
    /// <summary>
    /// Maps a value to Visible when it is true or non-zero. For doubles, "zero" means an absolute
    /// value below 10e-11 (1e-10), so 5e-11 collapses and 2e-10 shows. It also maps Visibility back
    /// to Boolean.
    /// </summary>
    [ValueConversion(typeof(Int32), typeof(Visibility))]
    [ValueConversion(typeof(Boolean), typeof(Visibility))]
    [ValueConversion(typeof(double), typeof(Visibility))]
    public class VisConverter : IValueConverter
    {
        public object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (targetType == typeof(Visibility))
            {
                if (value is Boolean)
                    return (Boolean) value ? Visibility.Visible : Visibility.Collapsed;
                else if (value is Int32)
                    return (Int32)value == 0 ? Visibility.Collapsed : Visibility.Visible;
                else if (value is Double)
                    return Math.Abs((Double)value) < 10e-11 ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (targetType == typeof(Boolean))
            {
                if (value is Visibility)
                    return (Visibility) value == Visibility.Visible;
            }

            // Any other pair of value type and target type, including a null value, throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Conversion back uses the same table. A Visibility value bound back to a Boolean source
        /// therefore becomes true only for Visible.
        /// </summary>
        public object ConvertBack(Object v, Type t, Object p, CultureInfo c)
        {
            return Convert(v, t, p, c);
        }
    }

    /// <summary>
    /// Inverse of VisConverter: true or non-zero collapses and false or zero shows. Its double
    /// threshold is 10e-16 (1e-15), so 5e-11 collapses here even though VisConverter also collapses
    /// it.
    /// </summary>
    [ValueConversion(typeof(Boolean), typeof(Visibility))]
    [ValueConversion(typeof(Int32), typeof(Visibility))]
    [ValueConversion(typeof(double), typeof(Visibility))]
    public class NotVisConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (targetType == typeof(Visibility))
            {
                if (value is Boolean)
                    return (Boolean)value ? Visibility.Collapsed : Visibility.Visible;
                else if (value is Int32)
                    return (Int32)value != 0 ? Visibility.Collapsed : Visibility.Visible;
                else if (value is Double)
                    return Math.Abs((Double)value) > 10e-16 ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (targetType == typeof(Boolean))
            {
                // Back-conversion to Boolean yields true only for Collapsed, so Hidden maps to
                // false.
                if (value is Visibility)
                    return (Visibility)value == Visibility.Collapsed;
            }

            throw new NotImplementedException();
        }

        public object ConvertBack(Object v, Type t, Object p, CultureInfo c)
        {
            return Convert(v, t, p, c);
        }
    }
    #endregion

    #region DelegateCommand
    /// <summary>
    /// ICommand that wraps an action. The command parameter is ignored by both CanExecute and
    /// Execute.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private Action Exec;
        private Func<Boolean> CanExec;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action exec, Func<Boolean> canExec = null)
        {
            Exec = exec;
            CanExec = canExec;
        }

        public Boolean CanExecute(Object parameter)
        {
            // Without a predicate the command can always execute.
            return CanExec == null || CanExec();
        }

        public void Execute(Object parameter)
        {
            Exec();
        }

        public void Notify()
        {
            var e = CanExecuteChanged;
            if (e != null) e(this, new EventArgs());
        }
    }
    #endregion

    #region Extensions
    static class extensions
    {
        /// <summary>
        /// Lazy iterator. Nothing is enumerated until the result is consumed, and the extra element
        /// comes out first, before the rest of the sequence.
        /// </summary>
        public static IEnumerable<T> Prepend<T>(this IEnumerable<T> remainder,
                                                T elem)
        {
            yield return elem;

            foreach (var e in remainder)
                yield return e;
        }

        public static IEnumerable<T> Append<T>(this IEnumerable<T> remainder,
                                               T elem)
        {
            foreach (var e in remainder)
                yield return e;

            yield return elem;
        }
    }
    #endregion

    #region MainWindow
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region UI Utilities
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Turns a property lambda into its member name, e.g. () =&gt; Status gives "Status". A
        /// Boolean or Int32 property is boxed to Object, so its body is a Convert UnaryExpression
        /// around the MemberExpression. That is why the operand is unwrapped once before giving up.
        /// </summary>
        private static String GetPropertyExpr(Expression<Func<Object>> accessor)
        {
            var expr = accessor.Body as MemberExpression;
            if (expr == null)
            {
                var oper = accessor.Body as UnaryExpression;
                if (oper == null)
                    throw new NotSupportedException("Invalid expression");
                else
                {
                    expr = oper.Operand as MemberExpression;
                    if (expr == null)
                        throw new NotSupportedException("Invalid expression");
                }
            }

            return expr.Member.Name;
        }

        /// <summary>
        /// A null name makes WPF treat every property of the window as changed.
        /// </summary>
        void OnPropertyChanged(String property = null)
        {
            var pce = PropertyChanged;
            if (pce != null)
                pce(this, new PropertyChangedEventArgs(property));
        }

        void OnPropertyChanged(Expression<Func<Object>> property)
        {
            OnPropertyChanged(GetPropertyExpr(property));
        }

        /// <summary>
        /// Raises one event for each listed property. This lets a setter also announce properties
        /// derived from it, such as ReadyForFlashing.
        /// </summary>
        void OnPropertyChanged(params Expression<Func<Object>>[] property)
        {
            var pce = PropertyChanged;
            if (pce != null)
                foreach (var prop in property)
                    pce(this,
                        new PropertyChangedEventArgs(
                            GetPropertyExpr(prop)));
        }

        protected void SetPropertyChanged<T>(ref T member,
                                             T value,
                                             String property = null)
        {
            // Skips the event when the value is unchanged, so bindings are not refreshed
            // needlessly.
            if (member.Equals(value)) return;

            member = value;
            OnPropertyChanged(property);
        }

        protected void SetPropertyChanged<T>(ref T member,
                                             T value,
                                             Expression<Func<Object>> property)
        {
            SetPropertyChanged(ref member, value, GetPropertyExpr(property));
        }

        protected void SetPropertyChanged<T>(ref T member,
                                             T value,
                                             params Expression<Func<Object>>[] property)
        {
            // Same equality short-circuit as the single-name overload. When the value changes, the
            // event is raised once for each listed property, in the order given.
            if (member.Equals(value)) return;

            member = value;

            var pce = PropertyChanged;
            if (pce != null)
                foreach (var prop in property)
                    pce(this,
                        new PropertyChangedEventArgs(
                            GetPropertyExpr(prop)));
        }
        #endregion

        #region UI Properties
        public DelegateCommand PickFolderCmd { get; private set; }
        public DelegateCommand FlashCmd { get; private set; }
        public DelegateCommand RedetectCmd { get; private set; }
        public DelegateCommand ExpandoCmd { get; private set; }

        private String Status_ = String.Empty;
        /// <summary>
        /// Status is updated from the background tool task as well as from the UI thread.
        /// </summary>
        public String Status {
            get { return Status_; }
            set { SetPropertyChanged(ref Status_, value, () => Status); }
        }

        private String Filename_ = String.Empty;
        public String Filename {
            get { return Filename_; }
            // No equality check: every assignment notifies, so IsFilenameValid is re-read from
            // disk even when the same path is set again.
            set { Filename_ = value; FilenameChangeNotification(); }
        }

        private String ToolOutput_ = String.Empty;
        public String ToolOutput {
            get { return ToolOutput_; }
            // No property name is passed, so every assignment raises a change for all properties.
            private set { SetPropertyChanged(ref ToolOutput_, value); }
        }

        private Boolean IsDeviceConnected_;
        public Boolean IsDeviceConnected {
            get { return IsDeviceConnected_; }
            // ReadyForFlashing is computed from this flag, so it is announced as well.
            private set { SetPropertyChanged(ref IsDeviceConnected_, value,
                                             () => IsDeviceConnected, () => ReadyForFlashing); }
        }

        private Boolean IsExpanded_;
        public Boolean IsExpanded  {
            get { return IsExpanded_; }
            // ExpandoText depends on IsExpanded, so both are announced.
            private set { SetPropertyChanged(ref IsExpanded_, value,
                                             () => IsExpanded, () => ExpandoText); }
        }

        public String ExpandoText
        {
            get { return IsExpanded ? "Hide Details" : "Show Details"; }
        }

        private Int32 Percent_;
        public Int32 Percent {
            get { return Percent_; }
            // Also announced without a name, which refreshes all bindings on each progress update.
            set { SetPropertyChanged(ref Percent_, value); }
        }

        public Boolean ReadyForFlashing
        {
            // Recomputed on every read, and it touches the file system through IsFilenameValid.
            get { return IsFilenameValid && IsDeviceConnected; }
        }

        private void FilenameChangeNotification()
        {
            OnPropertyChanged(() => Filename, () => IsFilenameValid, () => ReadyForFlashing);
        }

        /// <summary>
        /// File.Exists is called each time the property is read, so a file deleted after selection
        /// makes this false on the next refresh.
        /// </summary>
        public Boolean IsFilenameValid { get { return !String.IsNullOrWhiteSpace(Filename) && File.Exists(Filename); } }
        #endregion

        public MainWindow()
        {
            // The commands have no change notification, so they are assigned before
            // InitializeComponent, which lets bindings find them on the first read.
            RedetectCmd = new DelegateCommand(RedetectDevice);
            PickFolderCmd = new DelegateCommand(PickFolder);
            FlashCmd = new DelegateCommand(Flash);
            ExpandoCmd = new DelegateCommand(() => IsExpanded = !IsExpanded);

            Status = "Detecting device. Please wait...";
            // Detection starts right away on a background task, before the window content is
            // built.
            RedetectDevice();

            InitializeComponent();

            // A command-line path is used only if that file exists. Otherwise the filename stays
            // empty.
            if (!String.IsNullOrWhiteSpace(App.Arg) &&
                File.Exists(App.Arg))
                Filename = App.Arg;
        }

        #region Do User Action
        private void PickFolder()
        {
            var theDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                CheckPathExists = true,
                DereferenceLinks = true,
                Multiselect = false,
                Title = "Select the Firmware Update file",
            };

            var result = theDialog.ShowDialog(this);

            // ShowDialog returns null or false on cancel. Only an explicit true replaces the
            // current filename.
            if (result.HasValue && result.Value)
                Filename = theDialog.FileName;
        }

        static CmdLineWrapper CreateFirmwareProcess(params String[] args)
        {
            return CreateFirmwareProcess(args.AsEnumerable());
        }

        /// <summary>
        /// The configured extra argument goes in front of all the others, and only when it is not
        /// blank.
        /// </summary>
        static CmdLineWrapper CreateFirmwareProcess(IEnumerable<String> args)
        {
            var program = App.FlashToolName;
            var extra = App.ExtraArgument;
            if (!String.IsNullOrWhiteSpace(extra))
                args = args.Prepend(extra);

            return new CmdLineWrapper(program, args);
        }

        /// <summary>
        /// Wraps a path in double quotes so that spaces survive the space-joined command line.
        /// "C:\fw\a b.bin" becomes "\"C:\fw\a b.bin\"". A string that already starts with a quote
        /// is returned unchanged.
        /// </summary>
        static String Quote(String str)
        {
            if (str.StartsWith("\""))
                return str;
            else
                return String.Format("\"{0}\"", str);
        }

        private void SetStatus(String info, Int32 exitCode)
        {
            if (exitCode == 0)
                Status = String.Format("{0} completed successfully!", info);
            else
                Status = String.Format("{0} failed with error code {1}", info, exitCode);
        }

        private void Flash()
        {
            // Returns silently while another tool run is active, because runs share ToolOutput and
            // the parser state.
            if (!toolRun.IsCompleted)
                return;

            if (!IsDeviceConnected)
            {
                Status = "Device not connected...";
                return;
            }

            // The parser state persists between runs, so it is rewound to the erase stage before
            // each flash.
            flashStringState = 0;

            // CheckFlashString expects the output to move through erasing, programming and
            // verifying, then a reset line and a completion line.
            HitDevice("Flashing", CheckFlashString, () => { },
                      "-e", "-w", "-v", "-vid", App.vid, "-pid", App.pid,
                      "-ix", Quote(Filename));
        }

        private void RedetectDevice()
        {
            if (!toolRun.IsCompleted)
                return;

            // Cleared first, so ReadyForFlashing is false during detection and stays false unless
            // the new run succeeds.
            IsDeviceConnected = false;
            connectionStringState = 0;

            HitDevice("Detecting", CheckConnectionString, () => { },
                      "-ver", "-vid", App.vid, "-pid", App.pid);
        }

        // the tool's run in progress: one at a time, as they share the output and parser state
        private Task toolRun = Task.CompletedTask;

        /// <summary>
        /// Shows the status, clears the output, then runs the tool on a new task stored in toolRun.
        /// The task feeds each non-EOF stdout line to handleLine until it returns true or false.
        /// End of output before a verdict counts as false.
        /// </summary>
        private void HitDevice(String operation,
                               Func<String, Boolean?> handleLine,
                               Action failure,
                               params String[] args)
        {
            Status = String.Format("{0} device...", operation);
            ToolOutput = "";

            (toolRun = new Task(() =>
                {
                    var proc = CreateFirmwareProcess(args);
                    if (proc.Run())
                    {
                        proc.StdErr.ReadToEndAsync(); // not shown, but read so the tool never blocks on it
                        Boolean? result = null;

                        // Stops at the first line that gives a verdict. Anything printed after
                        // that is not parsed and is only appended below.
                        while (result == null)
                        {
                            var line = proc.StdOut.ReadLine();
                            if (line == null)
                            {
                                result = false;
                                break;
                            }

                            ToolOutput += line + "\r\n";

                            result = handleLine(line);
                        }

                        // Drains the rest of stdout so the tool can finish writing before
                        // WaitForExit.
                        ToolOutput += proc.StdOut.ReadToEnd();
                        proc.Proc.WaitForExit();

                        // Both the parser and the tool must agree. A parser true with exit code 3
                        // still reports "failed with error code 3", and a parser false with exit
                        // code 0 reports "failed with error code 0".
                        if (result == true && proc.ExitCode == 0)
                            Status = String.Format("{0} completed successfully!", operation);
                        else
                            Status = String.Format("{0} failed with error code {1}", operation, proc.ExitCode);
                    }
                    else
                    {
                        // Reached only when the process could not be started. The failure callback
                        // runs after the status is set.
                        ToolOutput = "<--- an error occurred: make sure the tool is next to the application! --->";
                        Status = "An error occurred when trying to run the firmware update tool.";
                        failure();
                    }
                })).Start();
        }
        #endregion

        #region Handle Tool Output
        /// <summary>
        /// Patterns for detection output such as "fw_update Version: 1.2.3", "U2IO BootLoader
        /// Version reading: 40%" or "... DONE.", and "BootLoader Version: 1.0.4". Group 1 is the
        /// captured version or state.
        /// </summary>
        static readonly Regex
            firstLine_ver = new Regex("fw_update Version\\: (\\d+\\.\\d+\\.\\d+)", RegexOptions.IgnoreCase),
            bootLoader_ver = new Regex("U2IO BootLoader Version reading\\: ((?:(?:DONE)|(?:FAILED))\\.|(?:\\d+\\%))", RegexOptions.IgnoreCase),
            bootLoadVer_ver = new Regex("BootLoader Version\\: (\\d+\\.\\d+\\.\\d+)", RegexOptions.IgnoreCase);

        private Int32 connectionStringState;
        private String versionFWUpdate, versionBootLoader;
        /// <summary>
        /// Stage 0 needs the tool's version as the first non-blank line, stage 1 waits through
        /// bootloader reading progress until DONE., and stage 2 needs the bootloader version. Blank
        /// lines leave the stage unchanged and return null.
        /// </summary>
        private Boolean? CheckConnectionString(String stdout)
        {
            if (String.IsNullOrWhiteSpace(stdout))
                return null;

            stdout = stdout.Trim();

            // first: fw_update version in first line
            switch (connectionStringState)
            {
                case 0:
                    {
                        var match = firstLine_ver.Match(stdout);
                        if (!match.Success)
                            ToolOutput += "fw_update version string not found\r\n";
                        else if (match.Groups.Count != 2)
                            ToolOutput += "invalid return for fw regex\r\n";
                        else
                        {
                            versionFWUpdate = match.Groups[1].Value;
                            connectionStringState = 1;
                            return null;
                        }

                        return false;
                    }

                case 1:
                    {
                        var match = bootLoader_ver.Match(stdout);
                        if (!match.Success || match.Groups.Count != 2)
                            return false;

                        var bootState = match.Groups[1].Value.ToLowerInvariant();
                        switch (bootState)
                        {
                            case "done.":
                                connectionStringState = 2;
                                return null;

                            case "failed.":
                                return false;
                        }
                        // Percentage lines such as "40%" keep the parser in stage 1 without a
                        // verdict.
                        return null;
                    }

                case 2:
                    {
                        var match = bootLoadVer_ver.Match(stdout);
                        if (!match.Success || match.Groups.Count != 2)
                            return false;

                        versionBootLoader = match.Groups[1].Value;
                        // The only place that marks the device connected, which enables flashing.
                        IsDeviceConnected = true;
                        return true;
                    }
            }

            // Reached only if connectionStringState holds a value other than 0, 1 or 2.
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Matches progress lines such as "U2IO flash programming: 37%". IgnoreCase lets [a-z] also
        /// match capitals. Group 1 is the phase and group 2 is DONE., FAILED. or a percentage.
        /// </summary>
        static readonly Regex u2io_flash = new Regex("U2IO flash ([a-z]+)\\:\\s+((?:DONE\\.)|(?:FAILED\\.)|(?:\\d+\\%))", RegexOptions.IgnoreCase);

        private Int32 flashStringState;
        private Boolean? CheckFlashString(String stdout)
        {
            if (String.IsNullOrWhiteSpace(stdout))
                return null;

            stdout = stdout.Trim();
            // Stages 0 to 2 must each match the flash pattern. Any other line there, or a phase
            // name out of order, fails the run.
            if (flashStringState >= 0 && flashStringState <= 2)
            {
                var m = u2io_flash.Match(stdout);
                if (!m.Success || m.Groups.Count != 3)
                    return false;

                var op = m.Groups[1].Value.ToLowerInvariant();
                var res = m.Groups[2].Value.ToLowerInvariant();

                switch (flashStringState)
                {
                    // erase
                    case 0:
                        {
                            if (op != "erasing" || res == "failed.")
                                return false;

                            // Erase percentages are accepted but do not update Percent. Only DONE.
                            // moves on to programming.
                            if (res == "done.")
                                flashStringState = 1;

                            return null;
                        }

                    // program
                    case 1:
                        {
                            if (op != "programming" || res == "failed.")
                                return false;

                            if (res == "done.")
                                flashStringState = 2;
                            else
                                Percent = Int32.Parse(res.TrimEnd('%'));

                            return null;
                        }

                    // verify
                    case 2:
                        {
                            if (op != "verifying" || res == "failed.")
                                return false;

                            if (res == "done.")
                                flashStringState = 3;
                            else
                                Percent = Int32.Parse(res.TrimEnd('%'));

                            return null;
                        }
                }

                throw new ArgumentOutOfRangeException();
            }

            switch (flashStringState)
            {
                // device reset
                case 3:
                    // After verification the next non-blank line must be exactly "reset device"
                    // (case-insensitive, trimmed). Anything else fails the run.
                    if (stdout.ToLowerInvariant() != "reset device")
                    {
                        ToolOutput += "Post-flash reset appears to have failed\r\n";
                        return false;
                    }
                    flashStringState = 4;
                    return null;

                // device reset result
                case 4:
                    if (stdout.ToLowerInvariant() != "operation successfully completed.")
                    {
                        ToolOutput += "Post-flash reset appears to have failed\r\n";
                        return false;
                    }
                    // This verdict ends reading. The state stays at 4 until the next Flash resets
                    // it.
                    return true;
            }

            // Reached only for a state outside 0 to 4.
            throw new ArgumentOutOfRangeException();
        }
        #endregion
    }
    #endregion
}

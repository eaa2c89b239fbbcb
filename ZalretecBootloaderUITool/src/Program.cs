/*
 * Parses the command line into the static settings on `Core`, then validates the chosen serial
 * port and the firmware file path. If the path is missing, it asks for one with a file dialog. It
 * then starts `Core.Program` on a background task and blocks on a modal progress window that
 * receives the task's progress reports. After the window closes, it reads `Core`'s return code and
 * error message, prints either the message or a resource text chosen by the code, and returns the
 * code as the process exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Reflection;
using Microsoft.Win32;

using Zalretec.Bootloader.Model;
using Zalretec.Windows.ProgressWindowProject;
using Zalretec.Bootloader.Logic;
using Zalretec.Bootloader.UI.Tool.Properties;

namespace Zalretec.Bootloader.UI.Tool
{
    internal class Program
    {
        #region enums
        /// <summary>
        /// The values match the Win32 `ShowWindow` commands `SW_HIDE` (0) and `SW_SHOW` (5); only
        /// `Hide` is used below.
        /// </summary>
        private enum WindowVisibility
        {
            Hide = 0,
            Show = 5
        }
        #endregion

        #region constants
        /// <summary>
        /// Fixed link speed, copied into `Core.Baudrate` just before programming starts; no
        /// argument can change it.
        /// </summary>
        private const int _BAUDRATE = 38400;
        #endregion

        #region variables
        /// <summary>
        /// Stays null unless an argument names an existing file or the dialog supplies one; with
        /// several file arguments the last one wins.
        /// </summary>
        static string _FilePath = null;
        /// <summary>
        /// Holds `UnknownError` only until it is overwritten from `Core.ReturnCode` after the
        /// progress window closes.
        /// </summary>
        static ErrorCode _ReturnCode = ErrorCode.UnknownError;
        static String _ErrorMessage = string.Empty;
        #endregion

        /// <summary>
        /// WPF's `OpenFileDialog` and the modal progress window need a single-threaded apartment on
        /// the main thread.
        /// </summary>
        [STAThread()]
        static int Main(string[] args)
        {            
            // Running with no arguments prints help and exits without touching the port, so the
            // dialog fallback is reached only when at least one flag is given.
            if (args.Count() == 0)
            {
                PrintHelp();
                return (int)ErrorCode.NothingDone;
            }

            foreach (string arg in args)
            {
                // Flags take the dash form or the help text's slash form, must match exactly and are
                // case-sensitive. "--help" exits at once, even after other flags have been applied.
                if (arg == "--help")
                {
                    PrintHelp();
                    return 0;
                }
                else if (arg == "--hide" || arg == "/hide")
                {
                    // Hides the console immediately, so output from later steps is written to an
                    // invisible window.
                    ShowWindow(GetConsoleWindow(), (int)WindowVisibility.Hide);
                }
                else if (arg == "-iHW" || arg == "/iHW")
                {
                    Core.IgnoreHardware = true;
                }
                else if (arg == "-noRST" || arg == "/noRST")
                {
                    Core.SuppressReset = true;
                }
                else if (arg == "-cXML" || arg == "/cXML")
                {
                    Core.CreateXML = true;
                }
                else if (arg == "-lERR" || arg == "/lERR")
                {
                    Core.LogErrors = true;
                }
                else if (arg.ToUpper().TrimStart('/').StartsWith("COM"))
                {
                    // The port check runs before the file check, so an argument such as "com3" or
                    // "/COM3" becomes "COM3" even if a file of that name exists; a later port
                    // argument replaces an earlier one.
                    Core.ComPort = arg.ToUpper().TrimStart('/');
                }
                else if (File.Exists(arg))
                {
                    _FilePath = arg;
                }
                else
                {
                    // Any argument that is neither a known flag, a COM name nor an existing file
                    // aborts the run, so a mistyped firmware path fails here instead of opening
                    // the dialog.
                    Console.WriteLine("Invalid parameter!");
                    PrintHelp();
                    return (int)ErrorCode.InvalidArguments;
                }
            }

            //check if desired com port exists          
            if (!SerialPort.GetPortNames().Contains(Core.ComPort))
            {
                // The comparison is exact, so an accepted name like "COMX" that the system does
                // not list ends the run here.
                Console.WriteLine(Resources.InvalidPortString);
                return (int)ErrorCode.UnreachablePort;
            }

            //we need a file to upload
            if (!System.IO.File.Exists(_FilePath))
            {
                // `File.Exists(null)` is false, so this dialog also opens when no file argument
                // was given at all.
                OpenFileDialog fileDialog = new OpenFileDialog() { Title = "Select firmware file", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer), Filter = "KFW files (*.kfw)|*.kfw|XML files (*.xml)|*.xml", Multiselect = false };
                // `ShowDialog` returns a nullable bool; comparing with `true` treats both cancel
                // and null as "no file".
                if (fileDialog.ShowDialog() == true)
                {
                    _FilePath = fileDialog.FileName;
                }
                else //no file -> return
                {
                    return (int)ErrorCode.NothingDone;
                }
            }        

            //create progress bar
            ProgressWindow progressWindow = new ProgressWindow();

            //initalize progress bar
            var progressIndicator = new Progress<ProgressReport>(progressWindow.ReportProgress);

            // All `Core` settings must be in place before the task below starts, because
            // `Core.Program` runs concurrently from that point.
            Core.Baudrate = _BAUDRATE;

            //start uploading in background
            Task.Factory.StartNew(() => Core.Program(_FilePath, progressIndicator));

            //display progress bar
            progressWindow.ShowDialog("Bootloader running...", "Initializing...", false);

            //get errorparameter
            _ReturnCode = Core.ReturnCode;
            // The task is not awaited; these values are whatever `Core` holds when the modal
            // dialog returns.
            _ErrorMessage = Core.ErrorMessage;      

            // An explicit message from `Core` takes precedence over the generic text for the code;
            // empty or whitespace-only messages fall back to the mapped text.
            if (String.IsNullOrEmpty(_ErrorMessage) || String.IsNullOrWhiteSpace(_ErrorMessage))
            {
                switch (_ReturnCode)
                {
                    case ErrorCode.FileNotFound:
                        Console.WriteLine(Resources.FileNotFoundString);
                        break;
                    case ErrorCode.InvalidArguments:
                        Console.WriteLine(Resources.InvalidArgumentsString);
                        break;
                    case ErrorCode.UnreachablePort:
                        Console.WriteLine(Resources.UnreachablePortString);
                        break;
                    case ErrorCode.WrongCPU:
                        Console.WriteLine(Resources.WrongCPUString);
                        break;
                    case ErrorCode.WrongHardware:
                        Console.WriteLine(Resources.WrongHardwareString);
                        break;
                    case ErrorCode.ComError:
                        Console.WriteLine(Resources.ComErrorString);
                        break;
                    case ErrorCode.UnknownError:
                        Console.WriteLine(Resources.UnknownErrorString);
                        break;
                    case ErrorCode.AccessDenied:
                        Console.WriteLine(Resources.AccessDeniedString);
                        break;
                    case ErrorCode.CorruptedFile:
                        Console.WriteLine(Resources.CorruptedFileString);
                        break;
                    case ErrorCode.CommandRejected:
                        Console.WriteLine(Resources.CommandRejectedString);
                        break;
                    case ErrorCode.UnknownCPU:
                        Console.WriteLine(Resources.UnknownCPUString);
                        break;
                    // Codes without an entry, for example a success code, print nothing but are
                    // still returned as the exit code.
                    default:
                        break;
                }
            }
            else
            {
                Console.WriteLine(_ErrorMessage);
            }
            //return errorcode
            return (int)_ReturnCode;
        }

        #region utility methods
        private static void PrintHelp()
        {

            // The article number is printed with exactly three decimals, e.g. 12.5 becomes
            // "12.500", followed by the assembly version.
            Console.WriteLine("KMBootTool from Zalretec AG (" + Settings.Default.ArticleNumber.ToString("0.000") + "), Version " + Assembly.GetExecutingAssembly().GetName().Version);
            Console.WriteLine(Resources.HelpStringBody);
        }
        #endregion
        #region dllImports
        /// <summary>
        /// Returns the console's window handle, which `ShowWindow` then hides for the `--hide`
        /// flag.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
        private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr window, int cmdShow);
        #endregion
    }
}

using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Zalretec.Bootloader.Logic.STM32;
using Zalretec.Bootloader.Model;
using Zalretec.IntelHexInterpreter;
using Zalretec.Windows.ProgressWindowProject;

namespace Zalretec.Bootloader.Logic
{
    /// <summary>
    /// The settings KMBootTool gives from its command line, one flashing run, and its result.
    /// </summary>
    public static class Core
    {
        public static string ComPort { get; set; } = "COM1";

        public static int Baudrate { get; set; }

        public static bool IgnoreHardware { get; set; }

        public static bool SuppressReset { get; set; }

        public static bool CreateXML { get; set; }

        public static bool LogErrors { get; set; }

        public static ErrorCode ReturnCode { get; private set; } = ErrorCode.UnknownError;

        public static string ErrorMessage { get; private set; } = string.Empty;

        /// <summary>
        /// Loads the bootloader file and flashes it. The last report always has CurrentProgress
        /// equal to TotalProgress, and ReturnCode and ErrorMessage are set before it.
        /// </summary>
        public static void Program(string filePath, IProgress<ProgressReport> progress)
        {
            try
            {
                ZalretecBootloaderInfo info = LoadBootloaderFile(filePath);

                if (CreateXML)
                {
                    using (StreamWriter writer = new StreamWriter(Path.ChangeExtension(filePath, ".xml")))
                        new XmlSerializer(typeof(ZalretecBootloaderInfo)).Serialize(writer, info);
                }

                IBootloader bootloader = new STM32Bootloader(info, ComPort, Baudrate) { IgnoreHardware = IgnoreHardware, SuppressReset = SuppressReset };
                bootloader.ProgramFW(filePath, progress);

                ReturnCode = bootloader.ReturnCode;
                ErrorMessage = bootloader.ErrorMessage;
            }
            catch (Exception ex)
            {
                Exception error = ex;
                while (error is AggregateException && error.InnerException != null)
                    error = error.InnerException;

                // The outermost BootException, so a wrapper keeps its code over the cause's.
                BootException bootException = null;
                for (Exception inner = ex; inner != null && bootException == null; inner = inner.InnerException)
                    bootException = inner as BootException;

                ReturnCode = bootException?.ErrorCode ?? ErrorCode.UnknownError;
                ErrorMessage = bootException?.Message ?? error.Message;
            }
            finally
            {
                progress?.Report(new ProgressReport() { CurrentProgress = 100, TotalProgress = 100 });
            }
        }

        /// <summary>
        /// With LogErrors set, appends the time, the code and the message to Error.log in the
        /// working directory.
        /// </summary>
        public static void WriteErrorToFile(string message, ErrorCode code)
        {
            if (LogErrors)
                File.AppendAllText("Error.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {code} ({(int)code}): {message}{Environment.NewLine}");
        }

        /// <summary>
        /// .kfw and .xml hold a ZalretecBootloaderInfo as XML, .hex a bare Intel HEX image.
        /// </summary>
        private static ZalretecBootloaderInfo LoadBootloaderFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                WriteErrorToFile("File not found: " + filePath, ErrorCode.FileNotFound);
                throw new BootException(ErrorCode.FileNotFound);
            }

            try
            {
                if (Path.GetExtension(filePath).ToLower() == ".hex")
                    return new ZalretecBootloaderInfo() { HexFile = new HexFile() { Records = File.ReadAllLines(filePath).ToList() } };

                using (StreamReader reader = new StreamReader(filePath))
                    return (ZalretecBootloaderInfo)new XmlSerializer(typeof(ZalretecBootloaderInfo)).Deserialize(reader);
            }
            catch (InvalidOperationException ex)
            {
                WriteErrorToFile("Corrupted file: " + filePath, ErrorCode.CorruptedFile);
                throw new BootException(ErrorCode.CorruptedFile, ex);
            }
        }
    }
}

/*
 * Contract for flashing firmware. Callers set the port, baud rate and options, then call ProgramFW
 * with a file path and a progress sink. ProgramFW returns nothing, so the outcome is read
 * afterwards from ReturnCode and ErrorMessage.
 */
using System;
using System.Windows;
using Zalretec.Bootloader.Model;
using Zalretec.Windows.ProgressWindowProject;

namespace Zalretec.Bootloader.Logic
{
    public interface IBootloader
    {
        string ComPort { get; set; }

        int Baudrate { get; set; }

        bool IgnoreHardware { get; set; }

        bool SuppressReset { get; set; }

        ErrorCode ReturnCode { get; }

        string ErrorMessage { get; }

        void ProgramFW(string filePath, IProgress<ProgressReport> progress);
    }
}

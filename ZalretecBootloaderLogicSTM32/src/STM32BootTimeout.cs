using System;
using System.Threading.Tasks;

namespace Zalretec.Bootloader.Logic.STM32
{
    internal static class STM32BootTimeout
    {
        /// <summary>
        /// The task's result, or OperationCanceledException when the time runs out first.
        /// </summary>
        public static async Task<int> WithTimeout(Task<int> task, int milliseconds)
        {
            if (await System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(milliseconds)) != task)
                throw new OperationCanceledException();

            return await task;
        }
    }
}

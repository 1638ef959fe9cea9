using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;

namespace Ignition.Core.Utilities
{
    /// <summary>
    /// Puts a question on the session's screen through its view handler, waits for the answer and
    /// then puts the previous screen back.
    /// </summary>
    public class PromptUser
    {
        private readonly GenericViewHandlerDelegate SetView;

        public PromptUser(GenericViewHandlerDelegate setView)
        {
            SetView = setView;
        }

        /// <summary>
        /// How long a waiting prompt waits before it carries on by itself: the item's
        /// BreakOutDuration in seconds, or no limit.
        /// </summary>
        public static TimeSpan BreakOutDuration(Dictionary<string, string> metadata)
        {
            return metadata.TryGetValue("BreakOutDuration", out var value) && double.TryParse(value, out var seconds)
                ? TimeSpan.FromSeconds(seconds)
                : Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// Yes gives true and No false. "Ok" and "OkExit" prompts offer only the one button. A
        /// "Waiting" prompt shows progress and Cancel (false) and gives true once the break-out
        /// time has passed.
        /// </summary>
        public Task<bool> PromptUserYesNo(string message, string promptType, string title, TimeSpan breakOut = default)
        {
            var answer = new TaskCompletionSource<bool>();
            var showNo = promptType != "Ok" && promptType != "OkExit";
            var model = new PromptUserViewModel(title, message, "OK", _ => answer.TrySetResult(true), showNo ? _ => answer.TrySetResult(false) : (Action<PromptUserViewModel>)null)
            {
                IsWaiting = promptType == "Waiting"
            };
            if (model.IsWaiting && breakOut > TimeSpan.Zero)
            {
                Task.Delay(breakOut).ContinueWith(_ => answer.TrySetResult(true));
            }
            return Ask(model, answer);
        }

        /// <summary>
        /// Asks which of the given drives to use; gives the chosen description.
        /// </summary>
        public Task<string> ChooseDrive(string[] driveDescriptions)
        {
            var answer = new TaskCompletionSource<string>();
            return Ask(new ChooseDriveViewModel(driveDescriptions, m => answer.TrySetResult(m.Result)), answer);
        }

        /// <summary>
        /// Asks which device the drive belongs to, so that it can be renamed for it; gives the
        /// chosen device.
        /// </summary>
        public Task<string> ShowRenameDrive(string driveDescription, string[] devices)
        {
            var answer = new TaskCompletionSource<string>();
            return Ask(new RenameDriveViewModel(driveDescription, devices, m => answer.TrySetResult(m.Result)), answer);
        }

        private async Task<T> Ask<T>(object model, TaskCompletionSource<T> answer)
        {
            var previous = SetView(model);
            var result = await answer.Task;
            SetView(previous);
            return result;
        }
    }
}

/*
 * Turns a DeviceActions value into the words shown for device progress: a past-tense form and an
 * -ing form. Each method spells seven known actions out in full. Any other value falls back to its
 * enum name plus a suffix.
 */
using System;
using Ignition.Core.Interfaces;

namespace Ignition.Core.Extensions
{
    public static class ActionsExtensions
    {
        public static string ToPastTense(this DeviceActions action)
        {
            switch (action)
            {
                // This case is needed because the fallback would give "Readed".
                case DeviceActions.Read:
                    return "Read";
                case DeviceActions.Talk:
                    return "Talked";
                case DeviceActions.Wait:
                    return "Waited";
                case DeviceActions.Open:
                    return "Opened";
                case DeviceActions.Install:
                    return "Installed";
                case DeviceActions.Download:
                    return "Downloaded";
                case DeviceActions.Delete:
                    return "Deleted";
            }
            // An enum name like Erase becomes "Erased". A numeric value with no name makes GetName
            // return null, which leaves just "ed".
            return Enum.GetName(action.GetType(), action) + "ed";
        }

        public static string ToGerund(this DeviceActions action)
        {
            switch (action)
            {
                case DeviceActions.Download:
                    return "Downloading";
                case DeviceActions.Install:
                    return "Installing";
                case DeviceActions.Open:
                    return "Opening";
                case DeviceActions.Read:
                    return "Reading";
                case DeviceActions.Talk:
                    return "Talking";
                case DeviceActions.Wait:
                    return "Waiting";
                case DeviceActions.Delete:
                    return "Deleting";
            }
            // Same fallback as the past tense, so an unnamed value yields just "ing".
            return Enum.GetName(action.GetType(), action) + "ing";
        }
    }
}

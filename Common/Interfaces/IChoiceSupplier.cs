/*
 * Asks for a pick from a list of strings and returns the answer through a callback, either as
 * chosen strings or as an index.
 */
using System;

namespace Common.Interfaces
{
    /// <summary>
    /// Values combine as bits: 1 | 2 = 3 allows both a custom entry and multiple selections.
    /// </summary>
    [Flags]
    public enum ChoiceOptions
    {
        DEFAULT = 0,
        ALLOW_CUSTOM_CHOICE = 1 << 0,
        ALLOW_MULTIPLE_CHOICE_SELECTION = 1 << 1,
    }

    public interface IChoiceSupplier
    {
        void GetChoice( ChoiceOptions allowCustomChoice, Action<string[]> resultCallback, string choiceInformation, string[] choiceList );
        void GetChoice( Action<int> resultCallback, string choiceInformation, string[] choiceList );
        void GetChoicePersistant( Action<int> resultCallback, string choiceInformation, string[] choiceList );
        void ClosePersistant();
    }
}

/*
 * Keeps named statistics dictionaries of any key and value types. They are stored in three levels,
 * keyed by key type, value type and name, and each dictionary is boxed as object and cast back
 * when retrieved. Callers fetch or create a dictionary by name, then update it with the static
 * WriteStat and CombStat helpers, which ignore a null dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public class StatsDictionary
    {
        private Dictionary<Type, Dictionary<Type, Dictionary<string, Object>>> DictionaryPaddock = null;

        public StatsDictionary()
        {
            this.DictionaryPaddock = new Dictionary<Type, Dictionary<Type, Dictionary<string, Object>>>();
        }

        /// <summary>
        /// Returns the same instance for the same name and type pair, so writes to it persist here.
        /// The same name under a different key or value type is a separate dictionary.
        /// </summary>
        public Dictionary<TKeyType, TValType> GetNamedDictionary<TKeyType, TValType>(string name)
        {
            //fetch the relevant dictionary, or create a new one if it doesn't exist
            Type KeyType = typeof(TKeyType);
            if (!this.DictionaryPaddock.ContainsKey(KeyType))
            {
                this.DictionaryPaddock.Add(KeyType, new Dictionary<Type, Dictionary<string, Object>>());
            }

            //fetch the inner dictionary similarly
            var ValDicts = DictionaryPaddock[KeyType];
            Type ValType = typeof(TValType);
            if (!ValDicts.ContainsKey(ValType))
            {
                ValDicts.Add(ValType, new Dictionary<string, Object>());
            }
            var dicObjs = ValDicts[ValType];

            //fetch the boxed dictionary, or create a new one and box it if it doesn't exist
            if (!dicObjs.ContainsKey(name))
            {
                dicObjs.Add(name, new Dictionary<TKeyType, TValType>());
            }

            //cast the desired dictionary
            return (Dictionary<TKeyType, TValType>)dicObjs[name];
        }

        /// <summary>
        /// Returns every dictionary registered for exactly this type pair, each paired with its
        /// name, or an empty list. The type levels are created as a side effect.
        /// </summary>
        public List<Tuple<string, Dictionary<TKeyType, TValType>>> GetNamedDictionariesByKeyAndValueTypes<TKeyType, TValType>()
        {
            //fetch the relevant dictionary, or create a new one if it doesn't exist
            Type KeyType = typeof(TKeyType);
            if (!this.DictionaryPaddock.ContainsKey(KeyType))
            {
                this.DictionaryPaddock.Add(KeyType, new Dictionary<Type, Dictionary<string, Object>>());
            }

            //fetch the inner dictionary similarly
            var ValDicts = DictionaryPaddock[KeyType];
            Type ValType = typeof(TValType);
            if (!ValDicts.ContainsKey(ValType))
            {
                ValDicts.Add(ValType, new Dictionary<string, Object>());
            }
            var valDicts = ValDicts[ValType];
 
            //cast the names and dicts into a list of tuples
            return valDicts.Keys.Select(dictKey => new Tuple<string, Dictionary<TKeyType, TValType>>(dictKey, (Dictionary<TKeyType, TValType>)valDicts[dictKey])).ToList();
        }

        //convenience method for writing a stat to a dictionary
        public static void WriteStat<TKeyType, TValType>(Dictionary<TKeyType, TValType> dict, TKeyType key, Func<TValType> valFunc)
        {    
            // When the dictionary is null, valFunc is never called.
            if (dict == null)
                return;
            dict[key] = valFunc();
        }

        //convenience method for combining a new value into an old one
        public static TValType CombStat<TKeyType, TValType>(Dictionary<TKeyType, TValType> dict, TKeyType key, Func<TValType,TValType> combFunc, TValType initial = default)
        {
            TValType ret = initial;
            if (dict == null)
                return ret;
            TValType tmp;
            bool valueFound = dict.TryGetValue(key, out tmp);
            // Example: with 3 stored under key, combFunc x => x + 1 stores and returns 4; with no
            // entry and initial 0, it stores 1. A null dictionary returns initial without calling
            // combFunc.
            ret = combFunc(valueFound ? tmp : initial);
            dict[key] = ret;
            return ret;
        }
    }
}

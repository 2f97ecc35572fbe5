/*
 * Keeps a process-wide registry that maps hotkey combinations to actions, alongside four fixed key
 * sequences for starting and ending recording and playback. Combinations are written as key names
 * joined by "+", and the helpers convert between that text and Keys arrays. containsstring checks
 * a combination text against both the registry and the fixed sequences, so it reports any match in
 * either place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Gma.System.MouseKeyHook;


namespace syravel
{
    static class keycombinations
    {
        public static Gma.System.MouseKeyHook.Combination getstringcombination(string combinations)
        {
            return Combination.FromString(combinations);
        }
        /// <summary>
        /// An existing key keeps its first action, and a repeated add does nothing.
        /// </summary>
        public static void addtodictionary(Combination combination, Action action){
            if(!assignment.ContainsKey(combination)){
                assignment.Add(combination, action);
            }
        }
        public static void removefromdictionary(Combination combination){
            assignment.Remove(combination);
        }
        public static void cleardictionary(){
            assignment.Clear();
        }
        /// <summary>
        /// Returns the live dictionary rather than a copy, so changes the caller makes affect the
        /// registry.
        /// </summary>
        public static Dictionary<Combination, Action> dictionaryreturn() {
            return assignment;
        }
        /// <summary>
        /// The registry is checked through parsed Combination equality, but the fixed sequences are
        /// compared as exact, case-sensitive text.
        /// </summary>
        public static bool containsstring(string combination) {
            if(assignment.ContainsKey(getstringcombination(combination))) {
                
                return true;
            }
            if (comparetextwithkey(recordstart, combination)){
                return true;
            }
            if (comparetextwithkey(recordend, combination))
            {
                return true;
            }
            if (comparetextwithkey(playstart, combination))
            {
                return true;
            }
            if (comparetextwithkey(playend, combination))
            {
                return true;
            }
            
            return false;
        }
        /// <summary>
        /// For example, recordstart becomes "LShiftKey+R", and the text must equal that exactly.
        /// </summary>
        static bool comparetextwithkey(Keys[] keys, string compare) {
            String textKeys = "";
            for (int i = 0; i < keys.Length; i++)
            {
                textKeys += keys[i].ToString() + "+";
            }
            // Drops the trailing "+". An empty array makes this Remove(-1), which throws.
            textKeys = textKeys.Remove(textKeys.Length - 1);
            if(textKeys==compare){
                return true;
            }
            return false;
        }

        public static String keyarraytostring(Keys[] keys)
        {
            String textKeys = "";
            for (int i = 0; i < keys.Length; i++)
            {
                textKeys += keys[i].ToString() + "+";
            }
            textKeys= textKeys.Remove(textKeys.Length - 1);
            return textKeys;
        }
        /// <summary>
        /// For example, "LShiftKey+R" gives [LShiftKey, R].
        /// </summary>
        public static Keys[] stringarraytokeyarray(string bemenet)
        {
            string[] keys = bemenet.Split('+');
            List<Keys> kimenet = new List<Keys>();
            for (int i = 0; i < keys.Length; i++)
            {
                // Each part must be a Keys name that Enum.Parse accepts, or the call throws.
                Keys enter = (Keys)Enum.Parse(typeof(Keys), keys[i]);
                kimenet.Add(enter);
            }
            if (kimenet.Count == 0) return null;
            return kimenet.ToArray();
        }

        /// <summary>
        /// Shared by all the static members.
        /// </summary>
        private static Dictionary<Combination, Action> assignment = new Dictionary<Combination, Action>();
        public struct keydown
        {
            public Keys keycode;
            public Keys keydata;

        }
        public static Keys[] recordstart = { Keys.LShiftKey, Keys.R };
        public static Keys[] recordend = { Keys.LShiftKey, Keys.E };
        public static Keys[] playstart = { Keys.LShiftKey, Keys.Return };
        public static Keys[] playend = { Keys.LShiftKey, Keys.Escape };
        public static List<Keys> keydownkey = new List<Keys>();
        
    }

}

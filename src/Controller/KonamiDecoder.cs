/*
 * Watches key-up events for two fixed key sequences, the second being the first in reverse. When
 * either is typed in full, it raises OnMatch with that sequence's index. Each sequence keeps its
 * own progress count in codes_match, so both are tracked at once from the same keystrokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Assembler.Controller
{
    class KonamiDecoder
    {
        #region Konami Code
        private readonly List<Key>[] codes = new[] { new List<Key>
  { Key.Up, Key.Up, Key.Down, Key.Down, Key.Left, Key.Right, Key.Left, Key.Right, Key.B, Key.A },
  new List<Key>
  { Key.A, Key.B, Key.Right, Key.Left, Key.Right, Key.Left, Key.Down, Key.Down, Key.Up, Key.Up } };
        #endregion
        #region Matching index of changing every key
        /// <summary>
        /// codes_match[i] is how many leading keys of codes[i] have been typed; it stays below that
        /// sequence's length because a full match resets it to 0.
        /// </summary>
        private List<int> codes_match;
        #endregion
        #region Event: On complete match code
        internal event Action<int> OnMatch;
        #endregion

        #region Constructor
        internal KonamiDecoder()
        {
            codes_match = Enumerable.Repeat(0, this.codes.Length).ToList();
        }
        #endregion
        private void Match(int i)
        {
             if (OnMatch != null) OnMatch(i);
        }
        /// <summary>
        /// Fits the KeyEventHandler signature, so it can be attached to a KeyUp event.
        /// </summary>
        internal void OnKeyUp(object sender, KeyEventArgs e)
        {
            for (int i = 0; i < codes.Length; i++)
            {
                if (e.Key == this.codes[i][codes_match[i]])
                {
                    if (++codes_match[i] >= this.codes[i].Count)
                    {
                        this.codes_match[i] = 0;
                        this.Match(i);
                    }
                }
                else if (codes_match[i] > 0 && e.Key != this.codes[i][codes_match[i]])
                {
                    // The keys matched so far and this one may still end with the start of the
                    // sequence, as Up, Up, Up does with Up, Up.
                    List<Key> pressed = this.codes[i].Take(codes_match[i]).Concat(new[] { e.Key }).ToList();
                    // Keeps the longest j, tried from codes_match[i] down to 1, whose last j
                    // pressed keys equal the first j keys of the sequence, or 0 if none does.
                    // Example: sequence 0 is at 2 after Up, Up; a third Up gives j = 2, so
                    // progress stays 2.
                    codes_match[i] = Enumerable.Range(1, codes_match[i]).Reverse().FirstOrDefault(j => pressed.Skip(pressed.Count - j).SequenceEqual(this.codes[i].Take(j)));
                }
            }
        }
    }
}

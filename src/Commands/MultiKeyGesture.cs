/*
 * Counts how far into the key sequence the user has got across calls, so it lives for as long as
 * the gesture is bound and resets after a full match or a pause of over a second.
 */
using System;
using System.Windows.Input;

namespace Calrivel.Commands
{
    /// <summary>
    /// A sequence of keys pressed one after the other while the modifiers are held, each within a
    /// second of the one before.
    /// </summary>
    public class MultiKeyGesture : KeyGesture
    {
        private readonly Key[] keys;
        private readonly ModifierKeys modifiers;
        private int next;
        private DateTime lastKey;

        public MultiKeyGesture(Key[] keys, ModifierKeys modifiers) : base(Key.None, ModifierKeys.None)
        {
            this.keys = keys;
            this.modifiers = modifiers;
        }

        public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            KeyEventArgs args = inputEventArgs as KeyEventArgs;
            if (args == null || args.IsRepeat || Keyboard.Modifiers != modifiers || args.Key == Key.LeftCtrl || args.Key == Key.RightCtrl || args.Key == Key.LeftShift || args.Key == Key.RightShift)
                return false;

            if (next > 0 && DateTime.Now - lastKey > TimeSpan.FromSeconds(1))
                next = 0;
            lastKey = DateTime.Now;
            // With keys {K, D}, pressing K sets next to 1 and D then completes the match. A wrong
            // key such as X drops next to 0, while a repeated K restarts the count at 1.
            next = args.Key == keys[next] ? next + 1 : args.Key == keys[0] ? 1 : 0;
            if (next < keys.Length)
                return false;
            next = 0;
            return true;
        }
    }
}

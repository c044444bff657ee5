/*
 * Reports whether a key is held down or toggled on. It reads the Win32 GetKeyState value for the
 * calling thread and maps its bits to flags.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BlackBox.Gui
{
	
    public abstract class Keyboard
    {
        [Flags]
        private enum KeyStates
        {
            None = 0,
            Down = 1,
            Toggled = 2
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern short GetKeyState(int keyCode);

        private static KeyStates GetKeyState(Keys key)
        {
           KeyStates state = KeyStates.None;

           short retVal = GetKeyState((int)key);

            // The high bit of the returned short marks the key as down, and the low bit marks a
            // toggle key such as Caps Lock as on.
            if ((retVal & 0x8000) == 0x8000)
                state |= KeyStates.Down;

            if ((retVal & 1) == 1)
                state |= KeyStates.Toggled;

            return state;
        }

        public static bool IsKeyDown(Keys key)
        {
            return KeyStates.Down == (Keyboard.GetKeyState(key) & KeyStates.Down);
        }

        public static bool IsKeyToggled(Keys key)
        {
            return KeyStates.Toggled == (Keyboard.GetKeyState(key) & KeyStates.Toggled);
        }
    }
}

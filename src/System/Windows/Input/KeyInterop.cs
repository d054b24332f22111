//---------------------------------------------------------------------------
//
// File: KeyInterop.cs
//
// Description:
//      Exposes methods to convert virtual keys into Keys and vice versa
//
//---------------------------------------------------------------------------

namespace System.Windows.Input
{
    /// <summary>
    ///     Exposes methods to convert virtual keys into Key values.
    /// </summary>
    public class KeyInterop
    {
        /// <summary>
        /// Maps an integer code to a Key through one switch over fixed hexadecimal values. The
        /// input is not range-checked, so any int is accepted without an exception. Negative
        /// numbers, values above 0xFF and every code with no case, for example 0x0A, 0x3A or 0x5E,
        /// fall to the default and give Key.None.
        /// </summary>
        public static Key KeyFromVirtualKey(int virtualKey)
        {
            // No case maps a code to None, so a None result always means the code had no entry in
            // this table.
            Key key = Key.None;

            // Each case sets key and breaks, and codes are matched one by one rather than computed
            // from ranges. Adding a key therefore means adding a case here and its mirror in
            // VirtualKeyFromKey, so the two tables keep agreeing.
            switch(virtualKey)
            {
                // The table starts at 0x03. Codes 0x00 to 0x02 and 0x04 to 0x07 have no case and
                // return None.
                case 0x03: key = Key.Cancel; break;
                case 0x08: key = Key.Back; break;
                case 0x09: key = Key.Tab; break;
                // 0x0A and 0x0B are skipped between Tab and Clear, so they return None.
                case 0x0C: key = Key.Clear; break;
                case 0x0D: key = Key.Return; break;
                // 0x0E and 0x0F have no case. 0x10 to 0x12 are not skipped; they are handled
                // further down beside 0xA0, 0xA2 and 0xA4.
                case 0x13: key = Key.Pause; break;
                case 0x14: key = Key.Capital; break;
                case 0x15: key = Key.KanaMode; break;
                // 0x16 has no case between KanaMode and JunjaMode and returns None.
                case 0x17: key = Key.JunjaMode; break;
                case 0x18: key = Key.FinalMode; break;
                case 0x19: key = Key.HanjaMode; break;
                // 0x1A, between HanjaMode and Escape, has no case either.
                case 0x1B: key = Key.Escape; break;
                case 0x1C: key = Key.IMEConvert; break;
                case 0x1D: key = Key.IMENonconvert; break;
                case 0x1E: key = Key.IMEAccept; break;
                case 0x1F: key = Key.IMEModeChange; break;
                // From 0x20 through 0x2F every code is mapped: sixteen keys in a row, from Space
                // to Help.
                case 0x20: key = Key.Space; break;
                case 0x21: key = Key.Prior; break;
                case 0x22: key = Key.Next; break;
                case 0x23: key = Key.End; break;
                case 0x24: key = Key.Home; break;
                case 0x25: key = Key.Left; break;
                case 0x26: key = Key.Up; break;
                case 0x27: key = Key.Right; break;
                case 0x28: key = Key.Down; break;
                case 0x29: key = Key.Select; break;
                case 0x2A: key = Key.Print; break;
                case 0x2B: key = Key.Execute; break;
                case 0x2C: key = Key.Snapshot; break;
                case 0x2D: key = Key.Insert; break;
                case 0x2E: key = Key.Delete; break;
                case 0x2F: key = Key.Help; break;
                // Digit keys run in step with their codes, the digit being the code minus 0x30. So
                // 0x35 gives D5, since 0x35 − 0x30 = 5. Codes 0x3A to 0x40, between D9 and A, have
                // no case and return None.
                case 0x30: key = Key.D0; break;
                case 0x31: key = Key.D1; break;
                case 0x32: key = Key.D2; break;
                case 0x33: key = Key.D3; break;
                case 0x34: key = Key.D4; break;
                case 0x35: key = Key.D5; break;
                case 0x36: key = Key.D6; break;
                case 0x37: key = Key.D7; break;
                case 0x38: key = Key.D8; break;
                case 0x39: key = Key.D9; break;
                // Letters follow the same pattern from 0x41. 0x47 gives G, six places after A
                // (0x47 − 0x41 = 6), and 0x41 + 25 = 0x5A gives Z.
                case 0x41: key = Key.A; break;
                case 0x42: key = Key.B; break;
                case 0x43: key = Key.C; break;
                case 0x44: key = Key.D; break;
                case 0x45: key = Key.E; break;
                case 0x46: key = Key.F; break;
                case 0x47: key = Key.G; break;
                case 0x48: key = Key.H; break;
                case 0x49: key = Key.I; break;
                case 0x4A: key = Key.J; break;
                case 0x4B: key = Key.K; break;
                case 0x4C: key = Key.L; break;
                case 0x4D: key = Key.M; break;
                case 0x4E: key = Key.N; break;
                case 0x4F: key = Key.O; break;
                case 0x50: key = Key.P; break;
                case 0x51: key = Key.Q; break;
                case 0x52: key = Key.R; break;
                case 0x53: key = Key.S; break;
                case 0x54: key = Key.T; break;
                case 0x55: key = Key.U; break;
                case 0x56: key = Key.V; break;
                case 0x57: key = Key.W; break;
                case 0x58: key = Key.X; break;
                case 0x59: key = Key.Y; break;
                case 0x5A: key = Key.Z; break;
                case 0x5B: key = Key.LWin; break;
                case 0x5C: key = Key.RWin; break;
                case 0x5D: key = Key.Apps; break;
                // 0x5E has no case, so it returns None, while its neighbours 0x5D and 0x5F are
                // mapped.
                case 0x5F: key = Key.Sleep; break;
                // Number-pad digits are the code minus 0x60, so 0x67 gives NumPad7.
                case 0x60: key = Key.NumPad0; break;
                case 0x61: key = Key.NumPad1; break;
                case 0x62: key = Key.NumPad2; break;
                case 0x63: key = Key.NumPad3; break;
                case 0x64: key = Key.NumPad4; break;
                case 0x65: key = Key.NumPad5; break;
                case 0x66: key = Key.NumPad6; break;
                case 0x67: key = Key.NumPad7; break;
                case 0x68: key = Key.NumPad8; break;
                case 0x69: key = Key.NumPad9; break;
                // 0x6A to 0x6F are six consecutive cases, Multiply through Divide, right after the
                // number-pad digits.
                case 0x6A: key = Key.Multiply; break;
                case 0x6B: key = Key.Add; break;
                case 0x6C: key = Key.Separator; break;
                case 0x6D: key = Key.Subtract; break;
                case 0x6E: key = Key.Decimal; break;
                case 0x6F: key = Key.Divide; break;
                // Function keys are 0x70 plus one less than the key number: F10 is 0x70 + 9 = 0x79
                // and F24 is 0x70 + 23 = 0x87. The run crosses from 0x7F to 0x80 without a gap,
                // and 0x88 to 0x8F have no case.
                case 0x70: key = Key.F1; break;
                case 0x71: key = Key.F2; break;
                case 0x72: key = Key.F3; break;
                case 0x73: key = Key.F4; break;
                case 0x74: key = Key.F5; break;
                case 0x75: key = Key.F6; break;
                case 0x76: key = Key.F7; break;
                case 0x77: key = Key.F8; break;
                case 0x78: key = Key.F9; break;
                case 0x79: key = Key.F10; break;
                case 0x7A: key = Key.F11; break;
                case 0x7B: key = Key.F12; break;
                case 0x7C: key = Key.F13; break;
                case 0x7D: key = Key.F14; break;
                case 0x7E: key = Key.F15; break;
                case 0x7F: key = Key.F16; break;
                case 0x80: key = Key.F17; break;
                case 0x81: key = Key.F18; break;
                case 0x82: key = Key.F19; break;
                case 0x83: key = Key.F20; break;
                case 0x84: key = Key.F21; break;
                case 0x85: key = Key.F22; break;
                case 0x86: key = Key.F23; break;
                case 0x87: key = Key.F24; break;
                // Only 0x90 and 0x91 are mapped in this block; 0x92 to 0x9F return None.
                case 0x90: key = Key.NumLock; break;
                case 0x91: key = Key.Scroll; break;
                // Case 0x10 has no statements of its own and falls into the 0xA0 case, so both
                // codes give LShiftKey. The same pairing holds for 0x11 with 0xA2 and 0x12 with
                // 0xA4. Only the left-hand keys get these extra codes; RShiftKey, RControlKey and
                // RMenu each have a single code.
                case 0x10:
                case 0xA0: key = Key.LShiftKey; break;
                case 0xA1: key = Key.RShiftKey; break;
                // Because 0x11 shares LControlKey with 0xA2,
                // VirtualKeyFromKey(KeyFromVirtualKey(0x11)) yields 0xA2, not 0x11.
                case 0x11:
                case 0xA2: key = Key.LControlKey; break;
                case 0xA3: key = Key.RControlKey; break;
                // Likewise 0x12 becomes LMenu, which converts back to 0xA4.
                case 0x12:
                case 0xA4: key = Key.LMenu; break;
                case 0xA5: key = Key.RMenu; break;
                // From 0xA6 through 0xB7 every code is mapped, eighteen keys in a row; 0xB8 and
                // 0xB9 are not.
                case 0xA6: key = Key.BrowserBack; break;
                case 0xA7: key = Key.BrowserForward; break;
                case 0xA8: key = Key.BrowserRefresh; break;
                case 0xA9: key = Key.BrowserStop; break;
                case 0xAA: key = Key.BrowserSearch; break;
                case 0xAB: key = Key.BrowserFavorites; break;
                case 0xAC: key = Key.BrowserHome; break;
                case 0xAD: key = Key.VolumeMute; break;
                case 0xAE: key = Key.VolumeDown; break;
                case 0xAF: key = Key.VolumeUp; break;
                case 0xB0: key = Key.MediaNextTrack; break;
                case 0xB1: key = Key.MediaPreviousTrack; break;
                case 0xB2: key = Key.MediaStop; break;
                case 0xB3: key = Key.MediaPlayPause; break;
                case 0xB4: key = Key.LaunchMail; break;
                case 0xB5: key = Key.SelectMedia; break;
                case 0xB6: key = Key.LaunchApplication1; break;
                case 0xB7: key = Key.LaunchApplication2; break;
                // Oem1 through Oem3 take 0xBA to 0xC0. Codes 0xC1 to 0xDA have no case, and the
                // Oem run resumes at 0xDB.
                case 0xBA: key = Key.Oem1; break;
                case 0xBB: key = Key.Oemplus; break;
                case 0xBC: key = Key.Oemcomma; break;
                case 0xBD: key = Key.OemMinus; break;
                case 0xBE: key = Key.OemPeriod; break;
                case 0xBF: key = Key.Oem2; break;
                case 0xC0: key = Key.Oem3; break;
                case 0xDB: key = Key.Oem4; break;
                case 0xDC: key = Key.Oem5; break;
                case 0xDD: key = Key.Oem6; break;
                case 0xDE: key = Key.Oem7; break;
                case 0xDF: key = Key.Oem8; break;
                // Only 0xE2 and 0xE5 are mapped in this stretch; 0xE0, 0xE1, 0xE3, 0xE4 and 0xE6
                // to 0xF5 return None.
                case 0xE2: key = Key.Oem102; break;
                case 0xE5: key = Key.ImeProcessed; break;
                // 0xF6 to 0xFE are all mapped. 0xFF, the largest single-byte value, has no case
                // and returns None.
                case 0xF6: key = Key.Attn; break;
                case 0xF7: key = Key.Crsel; break;
                case 0xF8: key = Key.Exsel; break;
                case 0xF9: key = Key.EraseEof; break;
                case 0xFA: key = Key.Play; break;
                case 0xFB: key = Key.Zoom; break;
                case 0xFC: key = Key.NoName; break;
                case 0xFD: key = Key.Pa1; break;
                case 0xFE: key = Key.OemClear; break;
                // Restates the starting value, so every path through the switch assigns key
                // explicitly.
                default: key = Key.None; break;
            }

            return key;
        }

        /// <summary>
        /// The inverse table: maps a Key to its integer code, returning 0 for Key.None and for any
        /// Key without a case. Every Key that KeyFromVirtualKey can produce, other than None, has a
        /// case here. So converting a code to a Key and back gives the original code, except 0x10,
        /// 0x11 and 0x12, which come back as 0xA0, 0xA2 and 0xA4.
        /// </summary>
        public static int VirtualKeyFromKey(Key key)
        {
            // No case assigns 0, so a 0 result always means the key had no entry.
            int virtualKey = 0;

            // Each case must stay the exact inverse of the forward switch. A mismatch would make a
            // key turn into a different key, or into None, after a round trip through its code.
            switch(key)
            {
                case Key.Cancel: virtualKey = 0x03; break;
                case Key.Back: virtualKey = 0x08; break;
                case Key.Tab: virtualKey = 0x09; break;
                case Key.Clear: virtualKey = 0x0C; break;
                case Key.Return: virtualKey = 0x0D; break;
                case Key.Pause: virtualKey = 0x13; break;
                case Key.Capital: virtualKey = 0x14; break;
                case Key.KanaMode: virtualKey = 0x15; break;
                case Key.JunjaMode: virtualKey = 0x17; break;
                case Key.FinalMode: virtualKey = 0x18; break;
                case Key.HanjaMode: virtualKey = 0x19; break;
                case Key.Escape: virtualKey = 0x1B; break;
                case Key.IMEConvert: virtualKey = 0x1C; break;
                case Key.IMENonconvert: virtualKey = 0x1D; break;
                case Key.IMEAccept: virtualKey = 0x1E; break;
                case Key.IMEModeChange: virtualKey = 0x1F; break;
                case Key.Space: virtualKey = 0x20; break;
                case Key.Prior: virtualKey = 0x21; break;
                case Key.Next: virtualKey = 0x22; break;
                case Key.End: virtualKey = 0x23; break;
                case Key.Home: virtualKey = 0x24; break;
                case Key.Left: virtualKey = 0x25; break;
                case Key.Up: virtualKey = 0x26; break;
                case Key.Right: virtualKey = 0x27; break;
                case Key.Down: virtualKey = 0x28; break;
                case Key.Select: virtualKey = 0x29; break;
                case Key.Print: virtualKey = 0x2A; break;
                case Key.Execute: virtualKey = 0x2B; break;
                case Key.Snapshot: virtualKey = 0x2C; break;
                case Key.Insert: virtualKey = 0x2D; break;
                case Key.Delete: virtualKey = 0x2E; break;
                case Key.Help: virtualKey = 0x2F; break;
                // Digits and letters mirror the forward runs: D0 to D9 give 0x30 to 0x39 and A to
                // Z give 0x41 to 0x5A, so D5 returns 0x35 and Z returns 0x5A.
                case Key.D0: virtualKey = 0x30; break;
                case Key.D1: virtualKey = 0x31; break;
                case Key.D2: virtualKey = 0x32; break;
                case Key.D3: virtualKey = 0x33; break;
                case Key.D4: virtualKey = 0x34; break;
                case Key.D5: virtualKey = 0x35; break;
                case Key.D6: virtualKey = 0x36; break;
                case Key.D7: virtualKey = 0x37; break;
                case Key.D8: virtualKey = 0x38; break;
                case Key.D9: virtualKey = 0x39; break;
                case Key.A: virtualKey = 0x41; break;
                case Key.B: virtualKey = 0x42; break;
                case Key.C: virtualKey = 0x43; break;
                case Key.D: virtualKey = 0x44; break;
                case Key.E: virtualKey = 0x45; break;
                case Key.F: virtualKey = 0x46; break;
                case Key.G: virtualKey = 0x47; break;
                case Key.H: virtualKey = 0x48; break;
                case Key.I: virtualKey = 0x49; break;
                case Key.J: virtualKey = 0x4A; break;
                case Key.K: virtualKey = 0x4B; break;
                case Key.L: virtualKey = 0x4C; break;
                case Key.M: virtualKey = 0x4D; break;
                case Key.N: virtualKey = 0x4E; break;
                case Key.O: virtualKey = 0x4F; break;
                case Key.P: virtualKey = 0x50; break;
                case Key.Q: virtualKey = 0x51; break;
                case Key.R: virtualKey = 0x52; break;
                case Key.S: virtualKey = 0x53; break;
                case Key.T: virtualKey = 0x54; break;
                case Key.U: virtualKey = 0x55; break;
                case Key.V: virtualKey = 0x56; break;
                case Key.W: virtualKey = 0x57; break;
                case Key.X: virtualKey = 0x58; break;
                case Key.Y: virtualKey = 0x59; break;
                case Key.Z: virtualKey = 0x5A; break;
                case Key.LWin: virtualKey = 0x5B; break;
                case Key.RWin: virtualKey = 0x5C; break;
                case Key.Apps: virtualKey = 0x5D; break;
                // Written in lower case as 0x5f, this is the same value 0x5F that the forward
                // switch maps to Sleep.
                case Key.Sleep: virtualKey = 0x5f; break;
                // NumPad0 to NumPad9 return 0x60 to 0x69, so NumPad7 gives 0x67, matching the
                // forward table.
                case Key.NumPad0: virtualKey = 0x60; break;
                case Key.NumPad1: virtualKey = 0x61; break;
                case Key.NumPad2: virtualKey = 0x62; break;
                case Key.NumPad3: virtualKey = 0x63; break;
                case Key.NumPad4: virtualKey = 0x64; break;
                case Key.NumPad5: virtualKey = 0x65; break;
                case Key.NumPad6: virtualKey = 0x66; break;
                case Key.NumPad7: virtualKey = 0x67; break;
                case Key.NumPad8: virtualKey = 0x68; break;
                case Key.NumPad9: virtualKey = 0x69; break;
                case Key.Multiply: virtualKey = 0x6A; break;
                case Key.Add: virtualKey = 0x6B; break;
                case Key.Separator: virtualKey = 0x6C; break;
                case Key.Subtract: virtualKey = 0x6D; break;
                case Key.Decimal: virtualKey = 0x6E; break;
                case Key.Divide: virtualKey = 0x6F; break;
                // F1 to F24 return 0x70 to 0x87; F17 gives 0x80, the first code past 0x7F.
                case Key.F1: virtualKey = 0x70; break;
                case Key.F2: virtualKey = 0x71; break;
                case Key.F3: virtualKey = 0x72; break;
                case Key.F4: virtualKey = 0x73; break;
                case Key.F5: virtualKey = 0x74; break;
                case Key.F6: virtualKey = 0x75; break;
                case Key.F7: virtualKey = 0x76; break;
                case Key.F8: virtualKey = 0x77; break;
                case Key.F9: virtualKey = 0x78; break;
                case Key.F10: virtualKey = 0x79; break;
                case Key.F11: virtualKey = 0x7A; break;
                case Key.F12: virtualKey = 0x7B; break;
                case Key.F13: virtualKey = 0x7C; break;
                case Key.F14: virtualKey = 0x7D; break;
                case Key.F15: virtualKey = 0x7E; break;
                case Key.F16: virtualKey = 0x7F; break;
                case Key.F17: virtualKey = 0x80; break;
                case Key.F18: virtualKey = 0x81; break;
                case Key.F19: virtualKey = 0x82; break;
                case Key.F20: virtualKey = 0x83; break;
                case Key.F21: virtualKey = 0x84; break;
                case Key.F22: virtualKey = 0x85; break;
                case Key.F23: virtualKey = 0x86; break; 
                case Key.F24: virtualKey = 0x87; break; 	
                case Key.NumLock: virtualKey = 0x90; break;
                case Key.Scroll: virtualKey = 0x91; break;
                // Each left-hand modifier returns only its 0xA0-range code. The 0x10, 0x11 and
                // 0x12 codes that KeyFromVirtualKey also accepts are never produced by this
                // method.
                case Key.LShiftKey: virtualKey = 0xA0; break;
                case Key.RShiftKey: virtualKey = 0xA1; break;
                case Key.LControlKey: virtualKey = 0xA2; break;
                case Key.RControlKey: virtualKey = 0xA3; break;
                case Key.LMenu: virtualKey = 0xA4; break;
                case Key.RMenu: virtualKey = 0xA5; break;
                case Key.BrowserBack: virtualKey = 0xA6; break;
                case Key.BrowserForward: virtualKey = 0xA7; break;
                case Key.BrowserRefresh: virtualKey = 0xA8; break;
                case Key.BrowserStop: virtualKey = 0xA9; break;
                case Key.BrowserSearch: virtualKey = 0xAA; break;
                case Key.BrowserFavorites: virtualKey = 0xAB; break;
                case Key.BrowserHome: virtualKey = 0xAC; break;
                case Key.VolumeMute: virtualKey = 0xAD; break;
                case Key.VolumeDown: virtualKey = 0xAE; break;
                case Key.VolumeUp: virtualKey = 0xAF; break;
                case Key.MediaNextTrack: virtualKey = 0xB0; break;
                case Key.MediaPreviousTrack: virtualKey = 0xB1; break;
                case Key.MediaStop: virtualKey = 0xB2; break;
                case Key.MediaPlayPause: virtualKey = 0xB3; break;
                case Key.LaunchMail: virtualKey = 0xB4; break;
                case Key.SelectMedia: virtualKey = 0xB5; break;
                case Key.LaunchApplication1: virtualKey = 0xB6; break;
                case Key.LaunchApplication2: virtualKey = 0xB7; break;
                // The Oem keys return the two separate runs 0xBA to 0xC0 and 0xDB to 0xDF, then
                // 0xE2 for Oem102.
                case Key.Oem1: virtualKey = 0xBA; break;
                case Key.Oemplus: virtualKey = 0xBB; break;
                case Key.Oemcomma: virtualKey = 0xBC; break;
                case Key.OemMinus: virtualKey = 0xBD; break;
                case Key.OemPeriod: virtualKey = 0xBE; break;
                case Key.Oem2: virtualKey = 0xBF; break;
                case Key.Oem3: virtualKey = 0xC0; break;
                case Key.Oem4: virtualKey = 0xDB; break;
                case Key.Oem5: virtualKey = 0xDC; break;
                case Key.Oem6: virtualKey = 0xDD; break;
                case Key.Oem7: virtualKey = 0xDE; break;
                case Key.Oem8: virtualKey = 0xDF; break;
                case Key.Oem102: virtualKey = 0xE2; break;
                case Key.ImeProcessed: virtualKey = 0xE5; break;
                case Key.Attn: virtualKey = 0xF6; break;
                case Key.Crsel: virtualKey = 0xF7; break;
                case Key.Exsel: virtualKey = 0xF8; break;
                case Key.EraseEof: virtualKey = 0xF9; break;
                case Key.Play: virtualKey = 0xFA; break;
                case Key.Zoom: virtualKey = 0xFB; break;
                case Key.NoName: virtualKey = 0xFC; break;
                case Key.Pa1: virtualKey = 0xFD; break;
                case Key.OemClear: virtualKey = 0xFE; break;
                // Any Key value not listed ends here and yields 0. That includes None and integers
                // cast to Key that have no named member.
                default: virtualKey = 0; break;
            }

            return virtualKey;
        }
    }
}

/*
 * Base class for drivers configured from a dictionary that maps control object ids to directive
 * strings. Each entry's DRIVECLASS directive picks the driver that handles it, compared without
 * regard to case against the subclass's DriveClass. InitDrives and AttachDrives walk the
 * dictionary and hand each matching entry to the subclass's InitDrive or AttachDrive. Enable runs
 * AttachDrives and Disable runs Close, each only when the enabled flag allows it. Static helpers
 * convert code pages and turn symbolic escapes into characters or keys.
 */
using System;
using System.Collections.Generic;

namespace SyviRo.Utils.Presentation
{
    public abstract class TaltatiaDriveBase
    {
        /// <summary>
        /// Set only by Enable and Disable. Subclasses read it through IsEnabled.
        /// </summary>
        private bool isEnabled = false;
        /// <summary>
        /// Maps a control object id to that control's directive string. InitDrives and AttachDrives
        /// read the DRIVECLASS directive from each value.
        /// </summary>
        protected Dictionary<string, string> viewModelCommTags = null;

        protected bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
        }

        protected TaltatiaDriveBase(Dictionary<string, string> directives)
        {
            viewModelCommTags = directives;
        }

        /// <summary>
        /// This name is compared, ignoring case, with each control's DRIVECLASS directive to decide
        /// which entries this driver handles.
        /// </summary>
        protected abstract string DriveClass { get; }

        /// <summary>
        /// Inicializuje driver.
        /// </summary>
        protected abstract void InitDrive(string controlObjectId, string controlDirectives, string driveClass);

        /// <summary>
        /// Připojí driver.
        /// </summary>
        protected abstract void AttachDrive(string controlObjectId, string controlDirectives, string driveClass);

        public abstract void Close();

        /// <summary>
        /// Chooses the Set_code_page arguments for a target code. 1250 returns the string
        /// unchanged, and any code not listed uses 0 and false. For example, -852 calls
        /// Set_code_page with 1250 and false, while 852 calls it with 852 and false.
        /// </summary>
        protected static string code_page(int cp_target, string retezec)
        {
            switch (cp_target)
            {
                case -895:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 895, false);
                    break;
                case -88592:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 88592, true);
                    break;
                case -852:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 1250, false);
                    break;
                case -2:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 2, false);
                    break;
                case -1:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 1, false);
                    break;
                case 1:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 1, true);
                    break;
                case 1250:
                    break;
                case 2:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 2, true);
                    break;
                case 852:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 852, false);
                    break;
                case 88592:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 88592, false);
                    break;
                case 895:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 895, true);
                    break;
                default:
                    retezec = TaltatiaMisc.Set_code_page(retezec, 0, false);
                    break;
            }

            return retezec;
        }

        /// <summary>
        /// Replaces each \x escape that is followed by two hex digits with the character of that
        /// code, then applies the symbol-to-character substitutions. For example, in "A\x0d" the \x
        /// is found at position 2 (positions count from 1). The digits 0 and D are read after
        /// upper-casing, and the four characters are replaced with the character of code 13.
        /// </summary>
        protected static string symbolToBinary(string symbolicString)
        {
            string result = symbolicString;

            // Converting hexadecimal symbols like "\x0D\x0A"
            int Position = 0;
            do
            {
                // Each search starts one past the last hit, so the character just inserted is not
                // scanned again as part of an escape. An escape with a non-hex digit stays as
                // text.
                Position = result.PBPos(@"\x", Position + 1);

                if (Position > 0)
                {
                    // The digit's index in the string, minus one, gives its value from 0 to 15, or
                    // -1 when the character is not a hex digit.
                    int Left = "0123456789ABCDEF".PBPos(result.PBMid(Position + 2, 1).PBUpper()) - 1;
                    int Right = "0123456789ABCDEF".PBPos(result.PBMid(Position + 3, 1).PBUpper()) - 1;

                    if (Left >= 0 && Right >= 0)
                    {
                        if (Left <= 15 && Right <= 15)
                        {
                            result = result.PBReplace(Position, 4, (Left * 16 + Right).PBCharStr());
                        }
                    }
                }
            }
            while (Position > 0);

            if (result != null) result = result.Substitute(TaltatiaConstants.DriverSymbolToCharSubstitutes);
            return result;
        }

        /// <summary>
        /// This helper and the two below leave null as null; otherwise each applies one
        /// substitution table from TaltatiaConstants.
        /// </summary>
        protected static string symbolToKey(string symbolicString)
        {
            if (symbolicString != null) symbolicString = symbolicString.Substitute(TaltatiaConstants.DriverSymbolToKeySubstitutes);
            return symbolicString;
        }

        protected static string symbolToChar(string symbolicString)
        {
            if (symbolicString != null) symbolicString = symbolicString.Substitute(TaltatiaConstants.DriverSymbolToCharSubstitutes);
            return symbolicString;
        }

        protected static string ctrlPlusToSymbol(string ctrlPlusString)
        {
            if (ctrlPlusString != null) ctrlPlusString = ctrlPlusString.Substitute(TaltatiaConstants.DriverCtrlPlusToSymbolSubstitutes);
            return ctrlPlusString;
        }

        /// <summary>
        /// Attaches only when the driver is disabled, so repeated calls do nothing. InitDrives is
        /// not called here.
        /// </summary>
        public virtual void Enable()
        {
            if (isEnabled == false)
            {
                AttachDrives();
                isEnabled = true;
            }
        }

        /// <summary>
        /// Calls the subclass's Close and clears the flag, but only when the driver is enabled.
        /// </summary>
        public virtual void Disable()
        {
            if (isEnabled)
            {
                Close();
                isEnabled = false;
            }
        }

        /// <summary>
        /// Calls InitDrive for each entry whose DRIVECLASS matches DriveClass, in the dictionary's
        /// enumeration order.
        /// </summary>
        protected void InitDrives()
        {
            if (viewModelCommTags.Count > 0)
            {
                foreach (var item in viewModelCommTags)
                {
                    string controlObjectId = item.Key;
                    string controlDirectives = item.Value;
                    string driveClass =
                        controlDirectives.GetDirective("DRIVECLASS", StringComparison.Ordinal);

                    if (isForDrive(driveClass))
                    {
                        InitDrive(controlObjectId, controlDirectives, driveClass);
                    }
                }
            }
        }

        /// <summary>
        /// The same walk as InitDrives, but it calls AttachDrive. Entries that name another driver
        /// class are skipped.
        /// </summary>
        protected void AttachDrives()
        {
            if (viewModelCommTags.Count > 0)
            {
                foreach (var item in viewModelCommTags)
                {
                    string controlObjectId = item.Key;
                    string controlDirectives = item.Value;
                    string driveClass =
                        controlDirectives.GetDirective("DRIVECLASS", StringComparison.Ordinal);

                    if (isForDrive(driveClass))
                    {
                        AttachDrive(controlObjectId, controlDirectives, driveClass);
                    }
                }
            }
        }

        private bool isForDrive(string driveClass)
        {
            return DriveClass.EqualsIgnoreCase(driveClass);
        }
    }
}

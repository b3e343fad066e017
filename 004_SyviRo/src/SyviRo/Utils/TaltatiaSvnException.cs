/*
 * Carries the context of a failed svn run: executable path, arguments, repository path, raw error
 * text and a warning flag. Each value is kept in Exception.Data under a fixed key rather than in a
 * field, and the read-only public properties read it back. A warning's ToString yields only the
 * message.
 */
using System;

namespace SyviRo.Utils
{
    [Serializable]
    public sealed class TaltatiaSvnException : Exception
    {
        private String svnTortoiseExePath
        {
            get => (String)Data["SvnTortoiseExePath"]!;
            set => Data["SvnTortoiseExePath"] = value;
        }
        private String commandArgs
        {
            get => (String)Data["CommandArgs"]!;
            set => Data["CommandArgs"] = value;
        }
        private String? svnTreePath
        {
            get => (String?)Data["SvnTreePath"];
            set => Data["SvnTreePath"] = value;
        }
        private String errorMessage
        {
            get => (String)Data["ErrorMessage"]!;
            set => Data["ErrorMessage"] = value;
        }
        private Boolean isWarn
        {
            // A missing or null IsWarn entry reads as false.
            get => ((Boolean?)Data["IsWarn"]).GetValueOrDefault();
            set => Data["IsWarn"] = value;
        }

        public String SvnTortoiseExePath => svnTortoiseExePath;
        public String CommandArgs => commandArgs;
        public String? SvnTreePath => svnTreePath;
        public String ErrorMessage => errorMessage;
        public Boolean IsWarn => isWarn;

        private TaltatiaSvnException() : base()
        {
        }

        /// <summary>
        /// This form stores null for every context value and false for IsWarn, so the string
        /// properties then return null.
        /// </summary>
        public TaltatiaSvnException(String message) : this(message, null, null, null, null, false) { }

        public TaltatiaSvnException(String message, String? svnTortoiseExePath, String? commandArgs, String? svnTreePath, String? errorMessage, Boolean isWarn) : base(message)
        {
            this.svnTortoiseExePath = svnTortoiseExePath;
            this.commandArgs = commandArgs;
            this.svnTreePath = svnTreePath;
            this.errorMessage = errorMessage;
            this.isWarn = isWarn;
        }

        public override String ToString() // Vypíše jen Message, pokud IsWarn=True
        {
            if (isWarn) return Message;
            return base.ToString();
        }
    }
}

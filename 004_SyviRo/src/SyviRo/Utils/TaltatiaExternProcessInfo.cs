/*
 * Carries the settings and outcome of an external process run as a flat list of strings: Serialize
 * appends eleven values in a fixed order, and Deserialize reads them back in that same order from
 * currentIndex, so both methods must change together.
 */
using SyviRo.Utils.OtherTypes;
using System.Collections.Generic;

namespace SyviRo.Utils
{
    public class TaltatiaExternProcessInfo : IRemoteFunctionSerializable
    {
        public TaltatiaExternProcessMode Mode;
        public TaltatiaExternProcessWaitMode WaitMode;
        public TaltatiaExternProcessWindow Window;
        public string WorkingDirectory;
        public string Exe;
        public string Params;
        public string ShellOperation;

        public string GoodMessage;
        public string BadMessage;
        public bool NoBadMessages;

        /// <summary>
        /// ProcessHandle is not among the serialized values, so it keeps whatever value the
        /// receiving instance already had.
        /// </summary>
        public int ProcessHandle;

        public void Serialize(IList<string> args)
        {
            args.Add(Mode.ToString());
            args.Add(WaitMode.ToString());
            args.Add(Window.ToString());
            args.Add(WorkingDirectory.Serialize());
            args.Add(Exe.Serialize());
            args.Add(Params.Serialize());
            args.Add(ShellOperation.Serialize());
            // Result is written between ShellOperation and GoodMessage, though the field is
            // declared last, and Deserialize reads it at that same position.
            args.Add(Result.ToString());
            args.Add(GoodMessage.Serialize());
            args.Add(BadMessage.Serialize());
            args.Add(NoBadMessages.ToString());
        }

        public void Deserialize(IList<string> args, ref int currentIndex)
        {
            // Enums travel by member name from ToString and are turned back by Enum.Parse; each
            // read advances currentIndex, leaving it just past the eleventh value.
            Mode = (TaltatiaExternProcessMode)System.Enum.Parse(typeof(TaltatiaExternProcessMode), args[currentIndex++]);
            WaitMode = (TaltatiaExternProcessWaitMode)System.Enum.Parse(typeof(TaltatiaExternProcessWaitMode), args[currentIndex++]);
            Window = (TaltatiaExternProcessWindow)System.Enum.Parse(typeof(TaltatiaExternProcessWindow), args[currentIndex++]);
            // Strings are encoded through Serialize on write and read back through Deserialize.
            WorkingDirectory = args[currentIndex++].Deserialize();
            Exe = args[currentIndex++].Deserialize();
            Params = args[currentIndex++].Deserialize();
            ShellOperation = args[currentIndex++].Deserialize();
            Result = bool.Parse(args[currentIndex++]);
            GoodMessage = args[currentIndex++].Deserialize();
            BadMessage = args[currentIndex++].Deserialize();
            NoBadMessages = bool.Parse(args[currentIndex++]);
        }

        public bool Result = true;
    }
}

/*
 * Holds general-purpose helpers. TaltatiaExternUtils groups file names by a trailing sequence
 * suffix and keeps only the newest file of each group. The delegate helpers call handlers until
 * one returns false, or retry an action a set number of times. PBProfileString reads and rewrites
 * section/key text files in Encoding1250 under one static ReaderWriterLockSlim that every file
 * shares. TypeExtensions builds type names that carry a short assembly name, and the weak
 * reference helpers read targets without TryGetTarget boilerplate.
 */
using System.IO.Compression;
using System.Net.Mail;
using System.Reflection;
using System.Resources;
using System.Text;

namespace SyviRo.Utils
{
    /// <summary>
    /// Total is the only writable field, so it can be changed after construction while the other
    /// figures stay fixed.
    /// </summary>
    public struct DriveInfoSystem
    {
        public readonly string Drive;
        public readonly long Result;
        public readonly long Available;
        public long Total;
        public readonly long Free;

        public DriveInfoSystem(string drive, long result, long available, long total, long free)
        {
            Drive = drive;
            Result = result;
            Available = available;
            Total = total;
            Free = free;
        }

        public override string ToString()
        {
            return $"Drive={Drive} Result={Result} Available={Available} Total={Total} Free={Free}";
        }
    }

    public static class TaltatiaExternUtils
    {
        /// <summary>
        /// Files whose name has a sequence suffix are grouped by base name, and only the files
        /// carrying the greatest suffix of each group are kept; files without a suffix are always
        /// kept. For example, if two names give base "a" with sequences "01" and "02", only the
        /// "02" file is kept. The null array or an array of fewer than two names is returned as it
        /// is.
        /// </summary>
        public static string[] FilterTopFiles(string[] files)
        {
            if (files == null || files.Length < 2) return files;

            // Maps each base name to the greatest sequence seen so far, using case-sensitive keys.
            var d = new Dictionary<string, string>(files.Length);
            var basefiles = new string[files.Length];
            var sequences = new string[files.Length];

            for (int i = 0; i < files.Length; i++)
            {
                GetFileSeqence(files[i], out var baseName, out var sequence);

                basefiles[i] = baseName;
                sequences[i] = sequence;

                if (string.IsNullOrEmpty(sequence)) continue;

                if (d.TryGetValue(baseName, out var fileSeqBig))
                {
                    // The comparison is ordinal string comparison, not numeric, so "9" beats "10";
                    // equal-width suffixes such as "09" and "10" compare as numbers would.
                    if (string.CompareOrdinal(fileSeqBig, sequence) < 0)
                        d[baseName] = sequence;
                }
                else
                {
                    d.Add(baseName, sequence);
                }
            }

            var res = new List<string>(files.Length);

            for (int i = 0; i < files.Length; i++)
            {
                // Every file whose sequence equals its group's maximum is kept, so duplicates of
                // the top sequence all stay, in input order.
                if (string.IsNullOrEmpty(sequences[i]) || d[basefiles[i]].EqualsOrdinal(sequences[i]))
                    res.Add(files[i]);
            }

            return res.ToArray();
        }

        public static void GetFileSeqence(string fileName, out string fileBase, out string fileSequence)
        {
            // The defaults are the whole name as the base and an empty sequence, which is what
            // null or empty input and unsplittable names return.
            fileBase = fileName;
            fileSequence = "";

            if (string.IsNullOrEmpty(fileName)) return;

            // The directory and extension are dropped first, so files in different folders that
            // share a base name fall into one group.
            fileName = Path.GetFileNameWithoutExtension(fileName);
            fileBase = fileName;
            var dotPos = fileName.PBRightPos(".");

            if (!(dotPos > 0)) return;
            // Only a name whose text after the last dot is emptied by ReplaceChars with that
            // character set is split into a base and a sequence; any other name keeps its full
            // name as the base.
            if (!string.IsNullOrEmpty(fileName.PBMid(dotPos + 1).ReplaceChars("[0-9]_-", ""))) return;

            fileBase = fileName.PBLeft(dotPos - 1).PBLower();
            fileSequence = fileName.PBMid(dotPos + 1);
        }
    }

    public static class MulticastDelegateExtensions
    {
        /// <summary>
        /// Calls each handler in invocation order through DynamicInvoke and returns true at the
        /// first one that returns false, so later handlers are skipped. It returns false for a null
        /// delegate or when all handlers return true. A handler that returns null or a non-bool
        /// makes the cast throw.
        /// </summary>
        public static bool InvokeWithTestStop(this MulticastDelegate? multicastDelegate, params object?[] args)
        {
            if (multicastDelegate == null) return false;

            var delegates = multicastDelegate.GetInvocationList();
            var delegatesCount = delegates.Length;

            for (int i = 0; i < delegatesCount; i++)
            {
                var invokeRes = delegates[i].DynamicInvoke(args);

                if (!(bool)invokeRes) return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the action up to tryCount times and returns true at the first success. With
        /// catchLast true, catchAction sees only the final failure; with false, it sees every
        /// failure. For example, with tryCount 3 and three failures, catchLast true gives a single
        /// call catchAction(ex, 3, 3) and then false. A tryCount of 0 or less never runs the
        /// action, and a null action counts as a failure on each try.
        /// </summary>
        public static bool TryExecute(this Action action, Action<Exception, int, int> catchAction = null, int tryCount = 1, bool catchLast = true)
        {
            for (int iteration = 1; iteration <= tryCount; iteration++)
            {
                try
                {
                    if (action == null) throw new ArgumentException("action is null");

                    action.Invoke();

                    return true;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if ((catchAction != null) && (iteration == tryCount || !catchLast))
                        catchAction(ex, iteration, tryCount);
                }
            }

            return false;
        }
    }

    public static class PathExtensions
    {
        /// <summary>
        /// Each overload forwards straight to Path.Combine.
        /// </summary>
        public static string Combine(params string[] paths) => Path.Combine(paths);
        public static string Combine(string path1, string path2) => Path.Combine(path1, path2);
        public static string Combine(string path1, string path2, string path3) => Path.Combine(path1, path2, path3);
        public static string Combine(string path1, string path2, string path3, string path4) => Path.Combine(path1, path2, path3, path4);

    }

    /// <summary>
    /// Reads and writes text profile files made of "[Section]" header lines and "Key=Value" lines,
    /// using Encoding1250. All files share the single static lock, so a write to any file blocks
    /// reads of every file.
    /// </summary>
    public static class PBProfileString
    {
        [TaltatiaStaticConstantOK]
        private static readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim();

        /// <summary>
        /// Pomocí této funkce je možno zapisovat data do textového profilového souboru.
        /// </summary>
        /// <param name="FileName">Plné jméno souboru s konfigurací</param>
        /// <param name="Section">Název sekce - zadává se bez uvozovek</param>
        /// <param name="Key">Název klíče</param>
        /// <param name="KeyValue">Hodnota klíče</param>
        /// <returns>1- Úspěšné uložení, -1 Konstanta označující chybu</returns>
        public static int Set(string FileName, string Section, string Key, string? KeyValue)
        {
            try
            {
                // The upgradeable lock admits one Set at a time while readers continue, which is
                // why the inner Set and its file read run with doReadLock false. WriteLines then
                // upgrades to the write lock only for the rewrite.
                Lock.EnterUpgradeableReadLock();

                string[]? linesBuf = null;
                bool write = false;
                int res = Set(FileName, Section, Key, KeyValue, false, ref linesBuf, ref write);

                // The file is rewritten only when the inner Set reported success and produced new
                // lines. A request that changes nothing returns 1 without touching the file.
                if (write && res == 1)
                {
                    return WriteLines(FileName, linesBuf!) ? 1 : -1;
                }

                return res;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return -1;
            }
            finally
            {
                Lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Rewrites the whole file; returns false instead of throwing on I/O errors. Called from
        /// Set, it upgrades the upgradeable lock; called alone, it takes the write lock directly.
        /// </summary>
        public static bool WriteLines(string FileName, string[] lines)
        {
            try
            {
                Lock.EnterWriteLock();

                File.WriteAllLines(FileName, lines, EncodingExtensions.Encoding1250);
                return true;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return false;
            }
            finally
            {
                Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// If lines is null the file is read, and on return lines holds the new content with write
        /// set to true whenever there is output. A null KeyValue removes the key by blanking its
        /// line, not by deleting it. It returns 1 even when nothing changed, and -1 for empty
        /// arguments or a failed read.
        /// </summary>
        public static int Set(string FileName, string Section, string Key, string? KeyValue, bool doReadLock, ref string[]? lines, ref bool write)
        {
            if (doReadLock) Lock.EnterReadLock();

            try
            {
                string[] lout = Array.Empty<string>();
                bool found, sect;

                if (string.IsNullOrEmpty(FileName)) return -1;
                if (string.IsNullOrEmpty(Section)) return -1;
                if (string.IsNullOrEmpty(Key)) return -1;

                // A missing file with a value becomes a two-line file holding the section and key;
                // a missing file with a null value produces nothing, and 1 is returned.
                if (lines == null && !File.Exists(FileName))
                {
                    if (KeyValue != null)
                    {
                        lout = new string[2];
                        lout[0] = "[" + Section + "]";
                        lout[1] = Key + "=" + KeyValue;
                    }
                }
                else
                {
                    if (lines == null)
                    {
                        bool res = ReadAllLines(FileName, false, out lines!);

                        if (!res) return -1;
                    }

                    found = false;
                    sect = false;

                    for (int i = 0; i < lines.Length; i++)
                    {
                        string linex = lines[i];

                        // The whole line must equal the header, ignoring case, so a header with
                        // surrounding spaces is not recognised.
                        if (string.Equals(linex, "[" + Section + "]", StringComparison.OrdinalIgnoreCase))
                        {
                            sect = true;
                            continue;
                        }

                        // Reaching the next header inside the target section means the key is
                        // absent, so it is inserted just before that header. For example,
                        // ["[A]","x=1","[B]"] with A/y=2 becomes ["[A]","x=1","y=2","[B]"].
                        if (sect && linex.StartsWithOrdinal('['))
                        {
                            if (KeyValue == null)
                            {
                                // Removing a key that is absent leaves lout empty, so nothing is
                                // written.
                                break;
                            }

                            sect = false;
                            lout = new string[lines.Length + 1];

                            for (int k = 0; k < i; k++) lout[k] = lines[k];

                            lout[i] = Key + "=" + KeyValue;

                            for (int k = i; k < lines.Length; k++) lout[k + 1] = lines[k];

                            found = true;
                            break;
                        }
                        else if (sect)
                        {
                            if (linex.StartsWithOrdinalIgnoreCase(Key + "="))
                            {
                                // The caller's array is changed in place, and the prefix match
                                // ignores case but not spacing, so "Key = v" is not found for
                                // "Key".
                                if (KeyValue != null) lines[i] = Key + "=" + KeyValue;
                                else lines[i] = "";

                                lout = lines;
                                found = true;
                                break;
                            }
                        }
                    }

                    if (!found && KeyValue != null)
                    {
                        // With no header found, the section and key are appended at the end of the
                        // file. When sect is still set, the target section was the last one and
                        // the key goes at the end of the file.
                        if (!sect) //sekce nenalezena
                        {
                            lout = new string[lines.Length + 2];

                            for (int k = 0; k < lines.Length; k++) lout[k] = lines[k];

                            lout[lines.Length] = "[" + Section + "]";
                            lout[lines.Length + 1] = Key + "=" + KeyValue;
                        }
                        else //na konec sekce nebo soubor
                        {
                            lout = new string[lines.Length + 1];

                            for (int k = 0; k < lines.Length; k++) lout[k] = lines[k];

                            lout[lines.Length] = Key + "=" + KeyValue;
                        }
                    }
                }

                // An empty lout means nothing changed, so lines and write are left as they were.
                if (lout.Length > 0)
                {
                    lines = lout;
                    write = true;
                }

                return 1;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return -1;
            }
            finally
            {
                if (doReadLock) Lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Pomocí této funkce je možno číst data z textového profilového souboru.
        /// </summary>
        /// <param name="FileName">Plné jméno souboru s konfigurací</param>
        /// <param name="aSection">Název sekce - zadává se bez uvozovek</param>
        /// <param name="aKey">Název klíče</param>
        /// <returns>Hodnota zadaného klíče</returns>
        public static string Get(string FileName, string aSection, string aKey, string Default)
        {
            string[]? lines = null;
            return Get(FileName, aSection, aKey, Default, ref lines);
        }

        /// <summary>
        /// Passing the same lines array across calls reuses content already read, because a
        /// successful read leaves the file's lines in it. A trailing '#' on the file name is
        /// dropped. Section and key are trimmed, and the first matching key in any matching section
        /// wins.
        /// </summary>
        public static string Get(string FileName, string aSection, string aKey, string Default, ref string[]? lines)
        {
            if (string.IsNullOrEmpty(FileName)) return Default;
            if (FileName.EndsWithOrdinal('#')) FileName = FileName.Substring(0, FileName.Length - 1);
            if (string.IsNullOrEmpty(aSection)) return Default;
            if (string.IsNullOrEmpty(aKey)) return Default;

            Lock.EnterReadLock();

            try
            {
                string sectionx = "[" + aSection.Trim() + "]";
                string keyx = aKey.Trim() + "=";
                bool found;

                if (lines == null)
                {
                    if (!File.Exists(FileName)) return Default;

                    bool res = ReadAllLines(FileName, false, out lines!);
                    if (!res) return Default;
                }

                found = false;

                for (int i = 0; i < lines.Length; i++)
                {
                    string linex = lines[i];

                    // A repeated header reopens the section, and any other header closes it.
                    if (linex.StartsWithOrdinal('[') && linex.EndsWithOrdinal(']') && linex.EqualsIgnoreCase(sectionx))
                    {
                        found = true;
                    }
                    else if (linex.StartsWithOrdinal('['))
                    {
                        found = false;
                    }
                    else if (found)
                    {
                        if (linex.StartsWithOrdinalIgnoreCase(keyx))
                        {
                            int keyLen = keyx.Length;
                            // A bare "key=" line gives an empty string, not Default.
                            if (linex.Length == keyLen) return "";
                            return linex.Substring(keyLen).PBTrim();
                        }
                    }
                }

                return Default;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return Default;
            }
            finally
            {
                Lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns false with an empty array for a missing file or a read error.
        /// FileShare.ReadWrite lets files held open elsewhere still be read, and disposing the
        /// reader also closes the stream.
        /// </summary>
        public static bool ReadAllLines(string FileName, bool doReadLock, out string[] lines)
        {
            lines = Array.Empty<string>();

            if (doReadLock) Lock.EnterReadLock();
            try
            {
                if (!File.Exists(FileName)) return false;
                var linesList = new List<string>();
                FileStream iStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using (StreamReader sr = new StreamReader(iStream, EncodingExtensions.Encoding1250))
                {
                    // The Peek check stops at the end of the stream, so a final line break does
                    // not add an empty last line.
                    while (sr.Peek() >= 0)
                    {
                        linesList.Add(sr.ReadLine()!);
                    }
                    lines = linesList.ToArray();
                }

                return true;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (doReadLock) Lock.ExitReadLock();
            }
        }
    }

    public static class TypeExtensions
    {
        /// <summary>
        /// The short assembly name is the text of Assembly.FullName before its first comma. A
        /// non-generic name is returned alone only when it is that assembly name plus "." plus a
        /// name with no further dots; otherwise ",assembly" is appended. For example, in assembly
        /// SyviRo, "SyviRo.Foo" stays as it is, while "SyviRo.Utils.PBProfileString" becomes
        /// "SyviRo.Utils.PBProfileString,SyviRo".
        /// </summary>
        public static string GetTypeFullName(this Type t)
        {
            if (t.IsGenericType)
            {
                var sb = new StringBuilder();

                t.GetTypeFullName(sb);

                return sb.ToString();
            }
            else
            {
                var asn = t.Assembly.FullName;
                var posx = asn.PBPos(",");

                if (posx > 0) asn = asn.PBLeft(posx - 1);

                var fnn = t.FullName;
                if (!fnn.StartsWithOrdinal(asn + ".") && !fnn.StartsWithOrdinal("System.")) return fnn + "," + asn;
                if (fnn.RemoveFromBegin(asn + ".").ContainsChar('.')) return fnn + "," + asn;

                return fnn;
            }
        }

        public static void GetTypeFullName(this Type t, System.Text.StringBuilder sb)
        {
            t.GetTypeFullName(sb, false);
        }

        /// <summary>
        /// Writes namespace and Name, then each generic argument recursively inside square
        /// brackets, then ",assembly". For example, a List&lt;int&gt; gives
        /// "System.Collections.Generic.List`1[[System.Int32,asm]],asm", with each asm being the
        /// short name of that type's own assembly.
        /// </summary>
        public static void GetTypeFullName(this Type t, System.Text.StringBuilder sb, bool brackets)
        {
            var asn = t.Assembly.FullName;
            var posx = asn.PBPos(",");

            if (posx > 0) asn = asn.PBLeft(posx - 1);

            if (brackets) sb.Append("[");

            if (!string.IsNullOrEmpty(t.Namespace))
            {
                sb.Append(t.Namespace);
                sb.Append('.');
            }

            sb.Append(t.Name);

            if (t.IsGenericType)
            {
                sb.Append('[');

                Type[] targs = t.GetGenericArguments();
                int len = targs.Length;

                for (int i = 0; i < len; i++)
                {
                    if (i != 0) sb.Append(',');

                    targs[i].GetTypeFullName(sb, true);
                }

                sb.Append(']');
            }

            sb.Append(",");
            sb.Append(asn);

            if (brackets)
            {
                sb.Append("]");
            }
        }
    }

    /// <summary>
    /// https://stackoverflow.com/questions/45600669/whats-the-difference-between-a-weak-reference-and-weakreferencet
    /// </summary>
    public static class WeakReferenceExtensions
    {
        /// <summary>
        /// WeakReferenceT GetTarget lze napsat, jen když používáte referenční typ (ne typ hodnoty) a je to proto, že omezíte typ T na referenčný typ.
        /// Následující kód je úplný a mělo by se to kompilovat.
        /// </summary>
        public static T? GetTarget<T>(this WeakReference<T> weakReference) where T : class
        {
            // The bool from TryGetTarget is ignored, and a collected target comes back as null.
            weakReference.TryGetTarget(out var tagetx);
            return tagetx;
        }

        /// <summary>
        /// Nyní můžete například ve Form1 napsat: WeakReferenceT b = new WeakReferenceT(this);
        /// a pak použít: Label l = b.GetTarget();
        /// zatímco orig udělá: (Form1)a.Target)).label1;
        /// </summary>
        public static TRet? GetTarget<TRef, TRet>(this WeakReference<TRef> weakReference) where TRef : class where TRet : class
        {
            weakReference.TryGetTarget(out var tagetx);
            // Gives null when the target has been collected or is not a TRet.
            return tagetx as TRet;
        }
    }

    /// <summary>
    /// Info keeps a text description of the target taken at construction or on each set, so it
    /// stays readable after the target is collected. The Target property hides the base property
    /// with a typed getter that returns null once the object is gone.
    /// </summary>
    [Obsolete]
    public class WeakReferenceWithInfo<T> : WeakReference where T : class
    {
        public T Target
        {
            get => base.Target as T;
            set
            {
                base.Target = value;
                Info = value?.ToString() ?? "null";
            }
        }

        public string Info;

        public WeakReferenceWithInfo(T target) : base(target)
        {
            Info = target?.ToString() ?? "null";
        }

        /// <summary>
        /// Stores the given info instead of the target's ToString text.
        /// </summary>
        public WeakReferenceWithInfo(T target, string info) : base(target)
        {
            Info = info;
        }
    }


}

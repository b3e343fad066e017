/*
 * Parses the inner text of one brace-delimited RTF group into a control-word prefix (everything
 * before the first space) and a content part. It removes \lang control words from the prefix and
 * pulls out the first \fN font control, so neighbouring groups can be compared. RtfCompacter
 * creates one block per group, merges compatible neighbours through AppendBlock, and then asks
 * each block to write itself back with BuildRtfBlock. A block that was appended into another is
 * marked removed and writes nothing. Inner blocks hold the text that lay between groups and are
 * written back unchanged.
 */
using System.Collections.Generic;
using System.Text;

namespace SyviRo.Utils
{
    /// <summary>
    /// The <c>RtfBlock</c> is the smallest unit of rtf content so more high level object that its <c>RtfCompacter</c>.
    /// The <c>RtfCompacter</c> uses <c>RtfBlock</c> to build the full rtf again.
    /// </summary>
    public class RtfBlock
    {
        /// <summary>
        /// Text passed to the constructor. It is written back as is for inner blocks and for blocks
        /// that have no prefix.
        /// </summary>
        private readonly string originalRtf;
        private string content;

        private readonly string prefix;
        /// <summary>
        /// Prefix with the font control cut out; it stays null when the prefix holds no \f control
        /// followed by a digit.
        /// </summary>
        private readonly string prefixWithoutFont;
        private readonly string font;

        private bool isRemoved = false;
        private bool isInner = false;
        /// <summary>
        /// The \lang control words found in the prefix, collected so that each one can be removed
        /// from it afterwards.
        /// </summary>
        private readonly List<string> langs = new List<string>();

        public bool IsRemoved
        {
            get => isRemoved;
        }

        public string Font
        {
            get => font;
        }

        public string Prefix
        {
            get => prefix;
        }

        public string PrefixWithoutFont
        {
            get => prefixWithoutFont;
        }

        public string Content
        {
            get => content;
        }

        public bool IsInner
        {
            get => isInner;
            set => isInner = value;
        }

        /// <summary>
        /// Adds the next block's content to the end of this one and marks that block removed, so
        /// BuildRtfBlock skips it; the appended block's own prefix is dropped.
        /// </summary>
        public void AppendBlock(RtfBlock nextBlock)
        {
            content += nextBlock.Content;
            nextBlock.isRemoved = true;
        }

        public void BuildRtfBlock(StringBuilder sb)
        {
            if (isRemoved)
                return;
            if (isInner)
            {
                sb.Append(originalRtf);
                return;
            }
            // A rebuilt group uses the cleaned prefix, so \lang controls stripped in the
            // constructor are not written back.
            sb.Append("{");
            if (HasPrefix)
            {
                sb.Append(Prefix);
                sb.Append(" ");
                sb.Append(Content);
            }
            else
            {
                sb.Append(originalRtf);
            }
            sb.Append("}");
        }
        
        public bool HasFont => !string.IsNullOrEmpty(font);
        
        public bool HasPrefix => !string.IsNullOrEmpty(prefix);

        public RtfBlock(string rtf)
        {
            originalRtf = rtf;
            if (originalRtf == null)
                return;
            // A prefix needs a space at index 1 or later. With no space, or a space at index 0,
            // prefix and content are both empty and the block is written back from originalRtf.
            int pos = originalRtf.IndexOf(' ');
            if (pos > 0)
            {
                prefix = originalRtf.Substring(0, pos);
                content = originalRtf.Substring(pos + 1, originalRtf.Length - pos - 1);
            }
            else
            {
                prefix = "";
                content = "";
            }

            if (HasPrefix)
            {
                //prepare realPrefix
                if (prefix.IndexOfOrdinalIgnoreCase(@"\lang") > -1 || prefix.IndexOfOrdinalIgnoreCase(@"\langfe") > -1)
                {
                    // Each match runs from \lang up to the next backslash or to the end of the
                    // prefix, so its digits are included. For example, \f1\fs20\lang1033 yields
                    // \lang1033 and leaves \f1\fs20 once the replacements below have run.
                    for (int i = 0; i < prefix.Length;)
                    {
                        int foundPos = prefix.IndexOfOrdinalIgnoreCase(@"\lang", i);
                        if (foundPos > -1)
                        {
                            int foundPos2 = foundPos;
                            i = foundPos + 5;
                            if (i >= prefix.Length)
                                break;
                            int foundPos3 = prefix.IndexOf('\\', i);
                            if (foundPos3 > -1)
                            {
                                langs.Add(prefix.Substring(foundPos2, foundPos3 - foundPos2));
                                i = foundPos3;
                            }
                            else
                            {
                                langs.Add(prefix.Substring(foundPos2, prefix.Length - foundPos2));
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                    foreach (string lang in langs)
                    {
                        prefix = prefix.Replace(lang, "");
                    }
                }

                // Takes the first backslash-f followed by a digit, plus all the digits after it;
                // \fs20 does not match because 's' is not a digit. With prefix \f1\fs20, font is
                // \f1 and prefixWithoutFont is \fs20.
                for (int i = 0; i < prefix.Length - 2; i++)
                {
                    if (prefix[i] == '\\' && prefix[i + 1] == 'f' && char.IsDigit(prefix[i + 2]))
                    {
                        string lText = "" + prefix[i + 2];
                        for (int j = i + 3; j < prefix.Length; j++)
                        {
                            if (char.IsDigit(prefix[j]))
                            {
                                lText += prefix[j];
                            }
                            else
                            {
                                break;
                            }
                        }

                        font = @"\f" + lText;
                        prefixWithoutFont = prefix.Remove(i, font.Length);
                        break;
                    }
                }
            }
        }

        public override string ToString()
        {
            return font + " - " + prefix + " - " + content;
        }
    }
}

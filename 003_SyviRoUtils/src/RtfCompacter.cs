/*
 * Splits an RTF document into a header, a run of top-level brace groups with the text between
 * them, and a trailer. It then merges adjacent groups whose formatting matches, so the same text
 * is written in fewer groups. The constructor does all the parsing and merging: it finds a page or
 * margin control and treats everything before the next '{' as the header. It builds an RtfBlock
 * for each group and for each stretch of text between groups, reads the font table into a map, and
 * appends blocks into their predecessors. BuildRtf reassembles the header, the surviving blocks
 * and the trailer, and reports whether anything changed.
 */
using System.Collections.Generic;
using System.Text;

namespace SyviRo.Utils
{
    /// <summary>
    /// The <c>RtfCompacter</c> helps compacting the Rtf text with some rules to simplify edits for database, etc.
    /// </summary>
    public class RtfCompacter
    {
        private readonly string originalRtf;
        /// <summary>
        /// Font table entries, keyed by the font control (e.g. \f0), with the rest of the entry
        /// text as the value.
        /// </summary>
        private readonly Dictionary<string, string> fonts = new Dictionary<string, string>();
        private readonly List<RtfBlock> blocks = new List<RtfBlock>();
        private readonly string startPart;
        private readonly string endPart;

        /// <summary>
        /// A block is only removed by a merge, so this tells whether the rebuilt text would differ
        /// from the original.
        /// </summary>
        private bool HasRemovedBlock()
        {
            foreach (RtfBlock rtfBlock in blocks)
            {
                if (rtfBlock.IsRemoved)
                {
                    return true;
                }
            }

            return false;
        }
        
        public bool BuildRtf(out string newRtf)
        {
            // Returns the original text with false when no header or no trailer was found, or when
            // nothing was merged.
            if (string.IsNullOrEmpty(startPart) || string.IsNullOrEmpty(endPart) || !HasRemovedBlock())
            {
                newRtf = originalRtf;
                return false;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(startPart);
            foreach (RtfBlock rtfBlock in blocks)
            {
                rtfBlock.BuildRtfBlock(sb);
            }
            sb.Append(endPart);
            newRtf = sb.ToString();
            return true;
        }
        
        public RtfCompacter(string rtf)
        {
            originalRtf = rtf;
            // The anchor is the first of these controls that occurs, checked in this fixed order
            // rather than by position. If none of them occurs, no blocks are built and BuildRtf
            // returns the original text.
            int pos = rtf.IndexOfOrdinal("\\paperw");
            if (pos == -1)
                pos = rtf.IndexOfOrdinal("\\margl");
            if (pos == -1)
                pos = rtf.IndexOfOrdinal("\\margr");
            if (pos == -1)
                pos = rtf.IndexOfOrdinal("\\margt");
            if (pos == -1)
                pos = rtf.IndexOfOrdinal("\\margb");
            if (pos == -1)
                pos = rtf.IndexOfOrdinal("\\deftab");
            if (pos > -1)
            {
                // The first '{' after the anchor starts the body. firstPos also bounds the
                // font-table scan below.
                int initialPos = rtf.IndexOf('{', pos);
                if (initialPos == -1)
                    return;
                int firstPos = initialPos;
                startPart = rtf.Substring(0, initialPos);
                int lastPos = -1;
                while (initialPos < rtf.Length)
                {
                    // Each pass takes the next '{', keeps any text before it as an inner block,
                    // and ends the group at the first '}' after it. A group's text is therefore
                    // whatever lies between that pair of braces.
                    int newPos = rtf.IndexOf('{', initialPos);
                    if (newPos > -1)
                    {
                        if (newPos > initialPos)
                        {
                            //This is inner block!
                            string innerBlock = rtf.Substring(initialPos, newPos - initialPos);
                            RtfBlock taltatiaInnerBlock = new RtfBlock(innerBlock)
                            {
                                IsInner = true
                            };
                            blocks.Add(taltatiaInnerBlock);
                            lastPos = newPos;
                        }
                        int newPos2 = rtf.IndexOf('}', newPos + 1);
                        if (newPos2 > -1)
                        {
                            string foundBlock = rtf.Substring(newPos + 1, newPos2 - newPos - 1);
                            RtfBlock taltatiaBlock = new RtfBlock(foundBlock);
                            blocks.Add(taltatiaBlock);
                            initialPos = newPos2 + 1;
                            lastPos = initialPos;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                // Everything after the last closed group becomes the trailer. If no group was
                // found, the trailer is empty and BuildRtf returns the original text.
                if (lastPos > -1 && lastPos < rtf.Length)
                {
                    endPart = rtf.Substring(lastPos, rtf.Length - lastPos);
                }
                else
                {
                    endPart = "";
                }

                // Reads the brace groups after \fonttbl that start before the body. For an entry
                // such as \f0\fnil\fcharset0 Name; the key is \f0 and the value is \fnil\fcharset0
                // Name, with the final character dropped. Entries of five characters or fewer, or
                // entries not starting with \f, are skipped.
                int initPos = rtf.IndexOfOrdinal("\\fonttbl");
                while (initPos > -1 && initPos < firstPos)
                {
                    int posFntTbl = rtf.IndexOf('{', initPos);
                    if (posFntTbl > -1 && posFntTbl < firstPos)
                    {
                        int newPos2 = rtf.IndexOf('}', posFntTbl + 1);
                        if (newPos2 > -1)
                        {
                            string fontDef = rtf.Substring(posFntTbl + 1, newPos2 - posFntTbl - 1);
                            if (fontDef.Length > 5)
                            {
                                if (fontDef[0] == '\\' && fontDef[1] == 'f')
                                {
                                    int posFntDef = fontDef.IndexOfOrdinal(@"\f", 2);
                                    if (posFntDef > -1)
                                    {
                                        string fDef = fontDef.Substring(0, posFntDef);
                                        string fName = fontDef.Substring(posFntDef, fontDef.Length - posFntDef - 1);
                                        fonts[fDef] = fName;
                                    }
                                }
                            }
                            initPos = newPos2 + 1;
                        }
                        else {break;}
                    }
                    else {
                        break;
                    }
                }
                
                //Compact the rtf text
                for(int i = blocks.Count - 1; i >= 0; i--)
                {
                    RtfBlock taltatiaBlock = blocks[i];
                    if (taltatiaBlock == null || !taltatiaBlock.HasFont)
                        continue;
                    if (i > 0)
                    {
                        RtfBlock taltatiaBlock2 = blocks[i - 1];
                        if (taltatiaBlock2.HasFont)
                        {
                            // Blocks with different fonts but the same other controls merge only
                            // when both font names are equal after lowercasing, removing every
                            // 'ce' and trimming. For example, \fnil Foo CE and \fnil Foo both
                            // become \fnil foo. Blocks with the same font but different other
                            // controls never merge.
                            if (taltatiaBlock.Prefix != taltatiaBlock2.Prefix && taltatiaBlock.Font != taltatiaBlock2.Font)
                            {
                                if (taltatiaBlock.PrefixWithoutFont == taltatiaBlock2.PrefixWithoutFont)
                                {
                                    fonts.TryGetValue(taltatiaBlock.Font, out string fName1);
                                    fonts.TryGetValue(taltatiaBlock2.Font, out string fName2);
                                    if (!string.IsNullOrEmpty(fName1) && !string.IsNullOrEmpty(fName2))
                                    {
                                        string nf1 = fName1.ToLowerInvariant().Replace("ce", "").Trim();
                                        string nf2 = fName2.ToLowerInvariant().Replace("ce", "").Trim();
                                        if (nf1 == nf2)
                                        {
                                            //append fName2 block to f1 block
                                            taltatiaBlock2.AppendBlock(taltatiaBlock);
                                        }
                                    }
                                }
                            }
                            else if (taltatiaBlock.Prefix == taltatiaBlock2.Prefix)
                            {
                                taltatiaBlock2.AppendBlock(taltatiaBlock);
                            }
                        }
                    }
                }
            }
        }
    }
}

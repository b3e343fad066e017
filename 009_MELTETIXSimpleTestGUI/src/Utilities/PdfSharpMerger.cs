/*
 * Holds two separate helpers: a PDF merger and brace-based code folding for an AvaloniaEdit
 * editor. MergePdfFiles opens each input for import, appends its pages to one new document and
 * saves that document at the end. For folding, UpdateFoldings asks the concrete strategy for new
 * foldings and hands them, with an error offset, to the folding manager. BraceFoldingStrategy
 * supplies those foldings by matching braces with a stack.
 */
using System;
using System.Collections.Generic;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;


namespace MELTETIX.SimpleTestGUI.Utilities
{
    public static class PdfSharpMerger
    {
        public static void MergePdfFiles(IEnumerable<string> inputFiles, string outputFile)
        {
            PdfDocument outputDocument = new PdfDocument();

            foreach (var file in inputFiles)
            {
                // Import mode is what allows this document's pages to be added to another
                // document. Files are merged in the order the sequence yields them.
                var inputDocument = PdfReader.Open(file, PdfDocumentOpenMode.Import);

                foreach (var page in inputDocument.Pages)
                {
                    outputDocument.AddPage(page);
                }
            }

            outputDocument.Save(outputFile);
        }
    }

    public abstract class AbstractFoldingStrategy
    {
        public abstract System.Collections.Generic.IEnumerable<AvaloniaEdit.Folding.NewFolding> CreateNewFoldings(AvaloniaEdit.Document.TextDocument document, out int firstErrorOffset);

        public void UpdateFoldings(AvaloniaEdit.Folding.FoldingManager manager, AvaloniaEdit.Document.TextDocument document)
        {
            int firstErrorOffset;
            var newFoldings = CreateNewFoldings(document, out firstErrorOffset);
            manager.UpdateFoldings(newFoldings, firstErrorOffset);
        }
    }

    public class BraceFoldingStrategy : AbstractFoldingStrategy
    {
        public char OpeningBrace { get; set; }
        public char ClosingBrace { get; set; }

        public BraceFoldingStrategy()
        {
            OpeningBrace = '{';
            ClosingBrace = '}';
        }

        public override System.Collections.Generic.IEnumerable<AvaloniaEdit.Folding.NewFolding> CreateNewFoldings(AvaloniaEdit.Document.TextDocument document, out int firstErrorOffset)
        {
            // The value -1 tells the manager there is no error offset in this document.
            firstErrorOffset = -1;
            return CreateNewFoldings((AvaloniaEdit.Document.ITextSource)document);
        }

        public System.Collections.Generic.IEnumerable<AvaloniaEdit.Folding.NewFolding> CreateNewFoldings(AvaloniaEdit.Document.ITextSource document)
        {
            System.Collections.Generic.List<AvaloniaEdit.Folding.NewFolding> newFoldings = new System.Collections.Generic.List<AvaloniaEdit.Folding.NewFolding>();
            // Holds the offsets of opening braces not yet matched. A closing brace pairs with the
            // most recent one, and the Count check makes closing braces with no opener get
            // ignored.
            System.Collections.Generic.Stack<int> startOffsets = new System.Collections.Generic.Stack<int>();
            int lastNewLineOffset = 0;
            char openingBrace = this.OpeningBrace;
            char closingBrace = this.ClosingBrace;

            for (int i = 0; i < document.TextLength; i++)
            {
                char c = document.GetCharAt(i);
                if (c == openingBrace)
                {
                    startOffsets.Push(i);
                }
                else if (c == closingBrace && startOffsets.Count > 0)
                {
                    int startOffset = startOffsets.Pop();
                    // Only blocks whose opening brace lies before the last line break are folded,
                    // so single-line pairs are not. In "a{\nb}" the brace at 1 is before
                    // lastNewLineOffset 3, which gives a folding from 1 to 5, while "{x}" gives
                    // none.
                    if (startOffset < lastNewLineOffset)
                    {
                        newFoldings.Add(new AvaloniaEdit.Folding.NewFolding(startOffset, i + 1));
                    }
                }
                else if (c == '\n' || c == '\r')
                {
                    lastNewLineOffset = i + 1;
                }
            }

            // Inner blocks close first, so they are added before outer ones; sorting puts the list
            // back in start-offset order.
            newFoldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
            return newFoldings;
        }
    }
}

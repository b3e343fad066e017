/*
 * An exception that records which expression failed and at what position, keeping both in the
 * exception's Data dictionary. Callers pass them in directly, or hand over a syntax tree node and
 * its token list for the constructor to derive them. ToString puts the message and expression
 * ahead of the base text.
 */
using System;
using System.Collections.Generic;
using SyviRo.Utils.Parser;
#nullable enable
#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace SyviRo.Utils {
#pragma warning restore IDE0130 // Namespace does not match folder structure
    [Serializable]
    public sealed class TaltatiaExpressionException : Exception {

        public enum TaltatiaCertificateErrorType : int {
            ClientCertNotSent = 0,
            InvalidThumbprint = 1,
            ExpiredCertificate = 2,
            NotValidYetCertificate = 3,
            InvalidCertificate = 4,
        }

        /// <summary>
        /// Both values live in Data rather than in fields, so they are carried wherever the Data
        /// dictionary goes.
        /// </summary>
        string? expression {
            get => (string?)Data["expression"];
            set => Data["expression"] = value;
        }
        int index {
            // The int is boxed into Data and unboxed on read. Every public constructor sets it,
            // using -1 when there is no position.
            get => (int)Data["index"]!;
            set => Data["index"] = value;
        }

        public string? Expression {
            get => expression;
        }
        public int Index {
            get => index;
        }

        private TaltatiaExpressionException() : base() { }
        public TaltatiaExpressionException(string? message, string? expression, int index)
                : base(message) {
            this.expression = expression; this.index = index;
        }
        public TaltatiaExpressionException(string? message, string? expression, int index, Exception innerException)
                : base(message, innerException) {
            this.expression = expression; this.index = index;
        }
        public TaltatiaExpressionException(string? message, AbstractSyntaxTreeNode node, List<Token> tokens)
                : base(message) {
            if (node == null) {
                this.expression = "[null node]";
                this.index = -1;
            } else {
                this.index = node?.GetIndex(tokens) ?? -1;
                // Climb the Parent links to the topmost node, so the expression text is read from
                // the root even when the error sits in a nested node.
                while (node!.Parent != null) {
                    node = node.Parent;
                }
                this.expression = node.expression ?? "[null node expression]";
            }
        }
        public TaltatiaExpressionException(string? message, string? expression, Exception innerException)
                : base(message, innerException) {
            this.expression = expression; this.index = -1;
        }

        public override string ToString() {
            // An example: with message "bad" and expression "a+", the text begins
            // "TaltatiaExpressionException bad", then "Expression=a+" on the next line, then a
            // blank line and the base text.
            return string.Format("TaltatiaExpressionException {0}\r\nExpression={1}\r\n\r\n{2}", this.Message, expression, base.ToString());
        }
    }
}

using System;
using System.Collections.Generic;
using System.Xml;

namespace SyviRo.Utils.Parser
{
	/// <summary>
	/// Class encapsulating grammar rules. Contains list of the rules, and
	/// points to the initial rule.
	/// </summary>
	public class Grammar
	{
		public readonly GrammarRule[] GrammarRules;
		public readonly XmlDocument XmlDocGrammar;

		public readonly ItemRule StartingRule = null;
		public readonly ItemRule LogicalExpressionRule = null;
		public readonly ItemRule ArithmeticExpressionRule = null;

		/// <summary>
		/// Loads grammar from grammar defining xml document
		/// </summary>
		/// <param name="xmlDocGrammar">Grammar defining xml document</param>
		public Grammar(XmlDocument xmlDocGrammar)
		{
			// Only the first "parser" element in the document is read; each of its non-comment
			// children becomes one top-level rule.
			this.XmlDocGrammar = xmlDocGrammar;

			List<GrammarRule> grammarRulesList = new List<GrammarRule>();

			XmlElement xmlElementParserRoot = 
				(XmlElement) xmlDocGrammar.GetElementsByTagName("parser")[0];

			XmlNodeList childNodes = xmlElementParserRoot.ChildNodes;
			foreach (XmlNode childNode in childNodes)
			{
				// Comments are skipped before the cast below, since casting a comment node to
				// XmlElement would throw.
				if (childNode.NodeType == XmlNodeType.Comment)
				{
					continue;
				}

				
				GrammarRule rule = CreateGrammarRule((XmlElement) childNode);

				XmlAttribute xmlAttributeName = childNode.Attributes["name"];
				if (xmlAttributeName != null)
				{
					// Only "item" elements can fill these three fields, which keeps the ItemRule
					// casts valid. If several items share a name, the last one wins.
					if ((xmlAttributeName.Value == "script")
						&& (childNode.Name == "item"))
					{
						StartingRule = (ItemRule) rule;
					}
					if ((xmlAttributeName.Value == "logical_expression")
						&& (childNode.Name == "item"))
                                            LogicalExpressionRule = (ItemRule)rule;
                                        if ((xmlAttributeName.Value == "arithmetic_expression")
                                            && (childNode.Name == "item"))
                                            ArithmeticExpressionRule = (ItemRule)rule;
                                }

				grammarRulesList.Add(rule);
			}

			// Only the "script" item is required. The logical and arithmetic rules may stay null.
			if (StartingRule == null)
				throw new InvalidOperationException(
					"In grammar is not the starting element");

			// Linking runs only after every top-level rule exists, so a parser item can name an
			// item defined later in the file.
			GrammarRules = grammarRulesList.ToArray();

			foreach (GrammarRule rule in GrammarRules)
			{
				SetRelationsParserItemToItem(rule);
			}
		}

		/// <summary>
		/// Method sets reference to item rule for all parser items. What allows
		/// the parser to obtain a grammar defined subrule object.
		/// </summary>
		/// <param name="rule">Grammar rule to be processed.</param>
		public void SetRelationsParserItemToItem(GrammarRule rule)
		{
			// Only top-level ItemRules are searched, and the first name match wins. With no match,
			// ItemRuleToParse is left unset.
			ParserItemRule pir = rule as ParserItemRule;
			if (pir != null)
			{
				foreach (GrammarRule gr in GrammarRules)
				{
					ItemRule ir = gr as ItemRule;
					if (ir != null)
					{
						if (ir.Name == pir.Name)
						{
							pir.ItemRuleToParse = ir;
							break;
						}
					}
				}
			}
			SequenceRule sr = rule as SequenceRule;
			if (sr != null)
			{
				foreach (GrammarRule gr in sr.SequenceRules)
				{
					SetRelationsParserItemToItem(gr);
				}
			}
			CaseRule cr = rule as CaseRule;
			if (cr != null)
			{
				foreach (GrammarRule gr in cr.CaseRules)
				{
					SetRelationsParserItemToItem(gr);
				}
			}
			ItemRule itrule = rule as ItemRule;
			if (itrule != null)
			{
				SetRelationsParserItemToItem(itrule.InnerRule);
			}
			RepeatRule rrule = rule as RepeatRule;
			if (rrule != null)
			{
				SetRelationsParserItemToItem(rrule.InnerRule);
			}
		}

		/// <summary>
		/// Static method for grammar rule creation. Each xml element encapsulating
		/// rule is processed by this method to create appropriate grammar rule.
		/// </summary>
		/// <param name="xmlElement">Xml element containing rule.</param>
		/// <returns>Grammar rule matching xml.</returns>
		public static GrammarRule CreateGrammarRule(XmlElement xmlElement)
		{
			switch (xmlElement.Name)
			{
				case "item": return new ItemRule(xmlElement);
					
				case "case": return new CaseRule(xmlElement);
					
				case "sequence": return new SequenceRule(xmlElement);
					
				case "repeat": return new RepeatRule(xmlElement);
					
				case "scanner_item": return new ScannerItemRule(xmlElement);

				case "parser_item": return new ParserItemRule(xmlElement);

				case "empty_item": return new EmptyItemRule();
			}
			// An unknown element name gives null, which the constructor still adds to the rule
			// list.
			return null;
		}
	}
}

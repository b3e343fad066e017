/*
 * Defines the grammar rule types, each built from one XML element of the grammar document.
 * Composite rules turn their non-comment child elements into nested rules through
 * Grammar.CreateGrammarRule, so a whole rule tree is built recursively from a single element.
 * Item-like rules carry a name, a special type and an associativity flag. Scanner items map their
 * name to a TokenType. Sequences and cases hold ordered child lists with optional next-token
 * lists, and repeats wrap one inner rule with an optional separator token.
 * ParserItemRule.ItemRuleToParse starts out null and is linked by Grammar only after all top-level
 * rules exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using SyviRo.Utils.Properties;

namespace SyviRo.Utils.Parser
{
public abstract class GrammarRule
{
    public override string ToString()
    {
        return $"GrammarRule";
    }
}

public class GrammarItemRule : GrammarRule
{
    public readonly GrammarItemRuleSpecialType Type;
    /// <summary>
    /// Defaults to the empty string, so a rule without a name attribute compares and prints as ""
    /// rather than null.
    /// </summary>
    public readonly string Name = "";
    public readonly bool Asociativity = false;

    public GrammarItemRule()
    {

    }
    /// <summary>
    /// A null name leaves Name empty; any other name is trimmed. The XML constructor, in contrast,
    /// keeps the attribute value untrimmed.
    /// </summary>
    public GrammarItemRule(string ruleName, GrammarItemRuleSpecialType ruleType, bool ruleAsociativity)
    {
        if (ruleName != null)
            Name = ruleName.Trim();
        Type = ruleType;
        if (ruleAsociativity)
            Asociativity = true;
    }

    public GrammarItemRule(XmlElement xmlElement)
    {
        XmlAttribute xmlAttributeName = xmlElement.Attributes["name"];
        if (xmlAttributeName != null) Name = xmlAttributeName.Value;

        XmlAttribute xmlAttributeType = xmlElement.Attributes["type"];
        // Enum.Parse is case-sensitive and throws for a value that is not a member name of
        // GrammarItemRuleSpecialType. A missing attribute gives None.
        if (xmlAttributeType != null) Type = (GrammarItemRuleSpecialType)Enum.Parse(typeof(GrammarItemRuleSpecialType), xmlAttributeType.Value);
        else Type = GrammarItemRuleSpecialType.None;

        XmlAttribute xmlAttributeAssociativity = xmlElement.Attributes["asociativity"];
        if(xmlAttributeAssociativity != null)
        {
            // Only the exact lowercase "true" turns associativity on; "True" or "1" leave it
            // false.
            if (xmlAttributeAssociativity.Value == "true") Asociativity = true;
        }
    }

    public override string ToString()
    {
        return $"{base.ToString()}::GrammarItemRule {Name} {Type}";
    }
}

public class ParserItemRule : GrammarItemRule
{
    /// <summary>
    /// Null after construction. Grammar sets it to the top-level item rule whose Name equals this
    /// Name, and it stays null if none matches.
    /// </summary>
    public ItemRule ItemRuleToParse = null;

    public ParserItemRule(XmlElement xmlElement) : base(xmlElement)
    {
    }

    public override string ToString()
    {
        return $"{base.ToString()}::ParserItemRule {ItemRuleToParse}";
    }
}

public class ItemRule : GrammarItemRule
{
    public readonly GrammarRule InnerRule;

    public ItemRule(XmlElement xmlElement) : base(xmlElement)
    {
        // Only the first non-comment child becomes InnerRule; later children are ignored, and an
        // element with no such child leaves InnerRule null.
        XmlNodeList xmlChildren = xmlElement.ChildNodes;
        foreach(XmlNode xmlNode in xmlChildren)
        {
            if (xmlNode.NodeType == XmlNodeType.Comment) continue;
            InnerRule = Grammar.CreateGrammarRule((XmlElement)xmlNode);
            break;
        }
    }

    public override string ToString()
    {
        // The Replace indents every line of the nested rule's text by one space, so deeper rules
        // print further right.
        return $"{base.ToString()}::ItemRule\r\n{InnerRule}".Replace("\r\n", "\r\n ");
    }
}

public class ScannerItemRule : GrammarItemRule
{
    public readonly TokenType TokenType;

    public ScannerItemRule(XmlElement xmlElement) : base(xmlElement)
    {
        // Name must match a TokenType member exactly; for example, a scanner_item named "Minus"
        // gives TokenType.Minus, and an unknown name throws.
        TokenType = (TokenType)Enum.Parse(typeof(TokenType), Name);
    }

    public ScannerItemRule(string ruleName, GrammarItemRuleSpecialType ruleType, bool ruleAsociativity)
        : base(ruleName, ruleType, ruleAsociativity)
    {
        // Name here is already trimmed by the base constructor, so surrounding spaces in ruleName
        // do not break the enum lookup.
        TokenType = (TokenType)Enum.Parse(typeof(TokenType), Name);
    }

    public override string ToString()
    {
        return $"{base.ToString()}::ScannerItemRule {TokenType}";
    }
}

public class SequenceRule : GrammarRule
{
    public readonly GrammarRule[] SequenceRules;
    public readonly string[] NextTokens = null;

    public SequenceRule(XmlElement xmlElement)
    {
        List<GrammarRule> rules = new List<GrammarRule>();
        XmlNodeList xmlChildren = xmlElement.ChildNodes;
        foreach (XmlNode xmlNode in xmlChildren)
        {
            if (xmlNode.NodeType == XmlNodeType.Comment) continue;
            rules.Add(Grammar.CreateGrammarRule((XmlElement)xmlNode));
        }

        SequenceRules = rules.ToArray();
        // For example, nextTokens "A|B||C" yields ["A", "B", "C"], because empty entries are
        // dropped. Without the attribute, NextTokens stays null.
        XmlAttribute xmlAttributeName = xmlElement.Attributes["nextTokens"];
        if (xmlAttributeName != null) NextTokens = xmlAttributeName.Value.Split('|', 
            StringSplitOptions.RemoveEmptyEntries);
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(base.ToString());
        sb.Append("::SequenceRule");

        return sb.ToString();
    }
}

public class CaseRule : GrammarRule
{
    public GrammarRule[] CaseRules;
    public readonly string[] NextTokens = null;

    public CaseRule(XmlElement xmlElement)
    {
        List<GrammarRule> rules = new List<GrammarRule>();
        XmlNodeList xmlChildren = xmlElement.ChildNodes;
        foreach (XmlNode xmlNode in xmlChildren)
        {
            if (xmlNode.NodeType == XmlNodeType.Comment) continue;
            rules.Add(Grammar.CreateGrammarRule((XmlElement)xmlNode));
        }

        CaseRules = rules.ToArray();
        XmlAttribute xmlAttributeName = xmlElement.Attributes["nextTokens"];
        // Same splitting as in SequenceRule: values are separated by '|' and empty entries are
        // dropped.
        if (xmlAttributeName != null) NextTokens = xmlAttributeName.Value.Split('|',
            StringSplitOptions.RemoveEmptyEntries);
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(base.ToString());
        sb.Append("::CaseRule");

        return sb.ToString();
    }
}

public class RepeatRule : GrammarRule
{
    public GrammarRule InnerRule;
    /// <summary>
    /// Null when the separ attribute is missing or empty; otherwise it is parsed as a TokenType
    /// name, which throws if the name is unknown.
    /// </summary>
    public readonly TokenType? ChildrenSeparator;

    public RepeatRule(XmlElement xmlElement)
    {
        XmlAttribute xmlAttribute = xmlElement.Attributes["separ"];
        if (xmlAttribute != null)
        {
            if (xmlAttribute.Value == "")
                ChildrenSeparator = null;
            else
                ChildrenSeparator = (TokenType)Enum.Parse(typeof(TokenType), xmlAttribute.Value);
        }
        XmlNodeList xmlChildren = xmlElement.ChildNodes;
        // As in ItemRule, only the first non-comment child becomes the repeated rule.
        foreach (XmlNode xmlNode in xmlChildren)
        {
            if (xmlNode.NodeType == XmlNodeType.Comment) continue;
            InnerRule = Grammar.CreateGrammarRule((XmlElement)xmlNode);
            break;
        }
    }

    public override string ToString()
    {
        return $"{base.ToString()}::RepeatRule\r\n{InnerRule}".Replace("\r\n", "\r\n ");
    }
}

public class EmptyItemRule : GrammarRule
{
    public override string ToString()
    {
        return $"{base.ToString()}::EmptyItemRule";
    }
}

}

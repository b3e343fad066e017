/*
 * Evaluates a standalone expression against the shared function set in
 * TaltatiaFunctionEvaluator.Instance, serving as both the data source and the evaluator context
 * for its own parse trees. It behaves as a single-row table with no columns: any column lookup
 * throws, and row ranges and the current row are fixed at 1. Members are virtual so a subclass can
 * supply real data, and the static helpers build a fresh context for each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyviRo.Utils.Parser;

namespace SyviRo.Utils;

public class SimpleEvaluatorContext: ITaltatiaData, IEvaluatorContext
{
    /// <summary>
    /// One parser per instance, bound to the shared function evaluator.
    /// </summary>
    private readonly Parser.Parser parser;

    public SimpleEvaluatorContext()
    {
        this.parser = new Parser.Parser(TaltatiaFunctionEvaluator.Instance);
    }

    public List<string> GetFunctionList() 
    {
        return TaltatiaFunctionEvaluator.Instance.GetFunctions().Keys.ToList();
    }

    public object EvaluateExpression(string expression)
    {
        parser.BuildTree(expression, out var rootNode, out var tokens);
        var value = rootNode.EvaluateTree(tokens, false, 1, this, null, this, 1);
        return value.DataContent;
    }
    
    public string EvaluateExpressionString(string expression)
    {
        parser.BuildTree(expression, out var rootNode, out var tokens);
        var value = rootNode.EvaluateTree(tokens, false, 1, this, null, this, 1);
        // A null result returns null before the type switch, and value types not listed also
        // return null; booleans become lowercase "true" or "false".
        if (value.DataContent == null)
        {
            return null;
        }
        var dataType = value.DataType;
        switch (dataType)
        {
            case EvaluatorValueType.String:
                return value.DataContentString;
            case EvaluatorValueType.Number:
                return value.DataContentDecimal.ToStringSql();
            case EvaluatorValueType.DateTime:
                return value.DataContentDateTime.ToSqlDateTimeString();
            case EvaluatorValueType.Bool:
                return value.DataContentBool ? "true" : "false";
            default:
                return null;
        }
    }

    public static object EvaluateExpressionStatic(string expression)
    {
        var context = new SimpleEvaluatorContext();
        return context.EvaluateExpression(expression);
    }
    
    public static string EvaluateExpressionStringStatic(string expression)
    {
        var context = new SimpleEvaluatorContext();
        return context.EvaluateExpressionString(expression);
    }

    #region ITaltatiaData
    
    /// <summary>
    /// No columns exist here, so every lookup by name throws; override this to supply data.
    /// </summary>
    public virtual object GetData(int row, string columnName, out EvaluatorValueType t, HashSet<string> computes, IEvaluatorContext context)
    {
        throw new InvalidOperationException($"Column [{columnName}] not found");
    }

    public virtual EvaluatorValueType GetDataType(string columnName, HashSet<string> computes, AbstractSyntaxTreeNode sender, List<Token> tokens)
    {
        throw new InvalidOperationException($"Column [{columnName}] not found");
    }

    public virtual TreeTokensInfo GetExpressionTree(string computeName)
    {
        return null;
    }

    /// <summary>
    /// Every group and row maps to the single row 1.
    /// </summary>
    public virtual void GetRowRange(int forGroup, int onRow, out int firstRow, out int lastRow, IEvaluatorContext context)
    {
        firstRow = 1;
        lastRow = 1;
    }

    public virtual int RowCount()
    {
        return 1;
    }

    public virtual int BufferType => 0;

    /// <summary>
    /// Setting Row is ignored; it always reads 1.
    /// </summary>
    public virtual int Row 
    { 
        get => 1; 
        set {} 
    }
    #endregion
}

// Stand-in for SqlSugar: turns a where-lambda into SQL. The lambda's parameter members become
// columns; every other value is evaluated and bound as a parameter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SqlSugar
{
    internal class WhereTranslator
    {
        static readonly Dictionary<ExpressionType, string> sOperators = new Dictionary<ExpressionType, string>
        {
            { ExpressionType.Equal, "=" },
            { ExpressionType.NotEqual, "<>" },
            { ExpressionType.LessThan, "<" },
            { ExpressionType.LessThanOrEqual, "<=" },
            { ExpressionType.GreaterThan, ">" },
            { ExpressionType.GreaterThanOrEqual, ">=" },
            { ExpressionType.AndAlso, "AND" },
            { ExpressionType.OrElse, "OR" },
        };

        readonly List<KeyValuePair<string, object>> mParameters;

        public WhereTranslator(List<KeyValuePair<string, object>> parameters)
        {
            mParameters = parameters;
        }

        public string Translate(Expression e)
        {
            switch (e)
            {
                case UnaryExpression u when u.NodeType == ExpressionType.Convert:
                    return Translate(u.Operand);
                case UnaryExpression u when u.NodeType == ExpressionType.Not:
                    return "NOT (" + Translate(u.Operand) + ")";
                case BinaryExpression b when sOperators.ContainsKey(b.NodeType):
                    return BinaryToSql(b);
                case MemberExpression m when m.Expression is ParameterExpression:
                    return TableInfo.Quote(m.Member.Name);
                case MethodCallExpression call when call.Method.Name == "Contains":
                    // list.Contains(it.Column) or Enumerable.Contains(list, it.Column)
                    Expression list = call.Object ?? call.Arguments[0];
                    Expression item = call.Object == null ? call.Arguments[1] : call.Arguments[0];
                    var values = ((IEnumerable)Evaluate(list)).Cast<object>().Select(AddParameter);
                    return Translate(item) + " IN (" + string.Join(", ", values) + ")";
                default:
                    return AddParameter(Evaluate(e));
            }
        }

        string BinaryToSql(BinaryExpression b)
        {
            // A comparison with null needs IS / IS NOT.
            if ((b.NodeType == ExpressionType.Equal || b.NodeType == ExpressionType.NotEqual) && IsNull(b.Right))
            {
                return Translate(b.Left) + (b.NodeType == ExpressionType.Equal ? " IS NULL" : " IS NOT NULL");
            }
            return "(" + Translate(b.Left) + " " + sOperators[b.NodeType] + " " + Translate(b.Right) + ")";
        }

        static bool IsNull(Expression e) => !UsesParameter(e) && Evaluate(e) == null;

        static bool UsesParameter(Expression e) => e is ParameterExpression
            || (e is MemberExpression m && m.Expression != null && UsesParameter(m.Expression))
            || (e is UnaryExpression u && UsesParameter(u.Operand));

        static object Evaluate(Expression e) => Expression.Lambda(e).Compile().DynamicInvoke();

        string AddParameter(object value)
        {
            string name = "@w" + mParameters.Count;
            mParameters.Add(new KeyValuePair<string, object>(name, value));
            return name;
        }
    }
}

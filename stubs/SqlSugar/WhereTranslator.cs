// Stand-in for SqlSugar: turns a where-lambda into SQL. PrilaNia's lambdas compare a column with
// == or test it with list.Contains; the lambda's parameter members become columns, and every other
// value is evaluated and bound as a parameter.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SqlSugar
{
    internal class WhereTranslator
    {
        readonly List<KeyValuePair<string, object>> mParameters;

        public WhereTranslator(List<KeyValuePair<string, object>> parameters)
        {
            mParameters = parameters;
        }

        public string Translate(Expression e)
        {
            switch (e)
            {
                case BinaryExpression b when b.NodeType == ExpressionType.Equal:
                    return "(" + Translate(b.Left) + " = " + Translate(b.Right) + ")";
                case MemberExpression m when m.Expression is ParameterExpression:
                    return TableInfo.Quote(m.Member.Name);
                case MethodCallExpression call when call.Method.Name == "Contains" && call.Object != null:
                    // list.Contains(it.Column)
                    var values = ((IEnumerable)Evaluate(call.Object)).Cast<object>().Select(AddParameter);
                    return Translate(call.Arguments[0]) + " IN (" + string.Join(", ", values) + ")";
                default:
                    return AddParameter(Evaluate(e));
            }
        }

        static object Evaluate(Expression e) => Expression.Lambda(e).Compile().DynamicInvoke();

        string AddParameter(object value)
        {
            string name = "@w" + mParameters.Count;
            mParameters.Add(new KeyValuePair<string, object>(name, value));
            return name;
        }
    }
}

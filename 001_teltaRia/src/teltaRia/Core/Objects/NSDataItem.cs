using System;
using System.Linq.Expressions;

namespace teltaRia.Core.Objects
{
    // binding paths from member expressions: NSDataItem<T>.BIND(s => s.Comment) == "Comment"
    public class NSDataItem<T>
    {
        public static string BIND(Expression<Func<T, object>> member)
        {
            Expression body = member.Body;
            if (body is UnaryExpression unary)
            {
                body = unary.Operand;
            }
            string path = "";
            while (body is MemberExpression m)
            {
                path = path.Length == 0 ? m.Member.Name : m.Member.Name + "." + path;
                body = m.Expression;
            }
            return path;
        }
    }
}

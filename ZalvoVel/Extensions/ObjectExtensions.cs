using System;
using System.Globalization;
using System.Linq.Expressions;

namespace ZalvoVel.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// The value converted to T (also a nullable type) with the invariant culture; the default
        /// of T when it is null or cannot be converted.
        /// </summary>
        public static T ConvertTo<T>(this object value)
        {
            if (value is T same)
            {
                return same;
            }
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                if (value == null || (value is string text && text.Trim().Length == 0))
                {
                    return default;
                }
                return (T)(target.IsEnum ? Enum.Parse(target, value.ToString(), true)
                    : System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture));
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException || exception is ArgumentException)
            {
                return default;
            }
        }

        /// <summary>
        /// Name of the property, field or method an expression such as () => Name points at.
        /// </summary>
        public static string GetMemberName(this LambdaExpression expression)
        {
            Expression body = expression.Body;
            if (body is UnaryExpression unary)
            {
                body = unary.Operand;
            }
            switch (body)
            {
                case MemberExpression member:
                    return member.Member.Name;
                case MethodCallExpression call:
                    return call.Method.Name;
                default:
                    throw new ArgumentException("The expression names no member.", nameof(expression));
            }
        }
    }
}

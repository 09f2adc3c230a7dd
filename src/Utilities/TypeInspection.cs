using System;
using System.Linq.Expressions;

namespace Citrix.Fma.Sdk.Utilities
{
    public static class TypeInspection
    {
        /// <summary>
        /// The name of the member that the lambda's body reads: () => FarmGuid gives "FarmGuid".
        /// </summary>
        public static string NameOf<T>(Expression<Func<T>> expression)
        {
            return ((MemberExpression)expression.Body).Member.Name;
        }
    }
}

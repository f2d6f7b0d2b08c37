/*
 * Lets any object be lowercased through its string form via an extension method.
 */
using System;

namespace Dalvidex.Ui.Common
{
    public static class ObjectExtensions {
        public static string ToLower(this object obj) {
            // A null receiver throws NullReferenceException; lowercasing follows the current
            // culture.
            return obj.ToString().ToLower();
        }
    }
}

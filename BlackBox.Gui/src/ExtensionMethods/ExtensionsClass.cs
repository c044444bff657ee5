/*
 * Empties a StringBuilder and then shrinks its capacity; the length must be zeroed first.
 */
using System.Text;

namespace ExtensionMethods
{
    public static class ExtensionsClass
    {
        public static void Clear(this StringBuilder value)
        {
            value.Length = 0;
            value.Capacity = 0;
        }
    }
}

/*
 * Builds "full type name, assembly simple name", or returns null for a null type.
 */
namespace JalneTec.RalriTia.Extensions
{
    public static class AssemblyHelper
    {
        public static string GetTypeName(Type type)
        {
            if (type == null)
            {
                return null;
            }

            return type.FullName + ", " + type.Assembly.GetName().Name;
        }
    }
}

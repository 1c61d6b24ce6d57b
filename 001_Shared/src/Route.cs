/*
 * Builds API route paths: ("Users","get") gives "/api/Users/get", while "IDefaultApi" drops the
 * type segment, giving "/api/get".
 */
namespace Shared
{
    public static class Route
    {
        public static string builder(string typeName, string methodName)
        {
            var typeName_ =
                typeName == "IDefaultApi"
                    ? ""
                    : $"{typeName}/";

            return $"/api/{typeName_}{methodName}";
        }
    }
}

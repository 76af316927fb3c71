using System.Web.Script.Serialization;

namespace CalriVik.AutoCADPlugin
{
    internal static class JsonCompat
    {
        public static string Serialize(object value, bool indented = true)
        {
            // The indented argument is not used, so output is always compact JSON.
            return CreateFrameworkSerializer().Serialize(value);
        }

        public static T Deserialize<T>(string json)
        {
            return CreateFrameworkSerializer().Deserialize<T>(json);
        }

        private static JavaScriptSerializer CreateFrameworkSerializer()
        {
            // MaxJsonLength is raised to int.MaxValue so large settings files do not go over the
            // serializer's default size limit. Nesting deeper than 256 levels still throws.
            return new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 256
            };
        }
    }
}

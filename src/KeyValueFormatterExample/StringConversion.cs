/*
 * Converts single key values between text and typed objects. Ints, floats, strings and bools are
 * handled directly, with ints and floats read in the invariant culture. Any other type counts as
 * convertible when it has a public FromString(string). That method is called with no instance,
 * like the vector and color types of ValveMap. StringToType maps type names in any case to these
 * types for the string overload of GetObjectFromString.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace KeyValueFormatterExample
{
    public class StringConversion
    {
        /// <summary>
        /// These types are converted directly in GetObjectFromString, without a FromString method.
        /// </summary>
        public static Type[] builtInTypes =
        {
            typeof(int),
            typeof(string),
            typeof(float),
            typeof(bool)
        };

        public static MethodInfo GetFromStringMethod(Type objectType)
        {
            return objectType.GetMethod("FromString", new Type[] { typeof(string) });
        }

        public static MethodInfo GetToStringMethod(Type objectType)
        {
            // Every type has a parameterless ToString through object, so this lookup doesn't fail
            // and the FromString lookup decides the third test in IsStringFormattable.
            return objectType.GetMethod("ToString", new Type[] { });
        }

        public static bool IsStringFormattable(Type objectType)
        {
            if (builtInTypes.Contains(objectType))
            {
                return true;
            }
            if (objectType.IsGenericType && builtInTypes.Contains(objectType.GetGenericTypeDefinition()))
            {
                return true;
            }
            if (GetFromStringMethod(objectType) != null && GetToStringMethod(objectType) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Null or empty text returns null for any type, int and bool included. Example: "0.5" as
        /// float gives 0.5 whatever the machine's decimal separator.
        /// </summary>
        public static object GetObjectFromString(Type objectType, string data)
        {
            if (data == null || data == "")
            {
                return null;
            }
            if (objectType == typeof(int))
            {
                return Convert.ToInt32(data, CultureInfo.InvariantCulture);
            }
            if (objectType == typeof(string))
            {
                return data;
            }
            if (objectType == typeof(float))
            {
                return Convert.ToSingle(data, CultureInfo.InvariantCulture);
            }
            if (objectType == typeof(bool))
            {
                // Only the exact texts "1" and "0" are accepted, so "true" throws.
                if (data == "1")
                {
                    return true;
                }
                else if (data == "0")
                {
                    return false;
                }
                else
                {
                    throw new FormatException("A value of 0 or 1 is expected for a boolean type");
                }
            }
            if (objectType == typeof(void))
            {
                return null;
            }

            //check for from string function
            if (IsStringFormattable(objectType))
            {
                // The method is invoked without an instance, so only a static FromString works
                // here.
                MethodInfo fromstring_method = GetFromStringMethod(objectType);

                return fromstring_method.Invoke(null, new object[] { data });
            }

            throw new ApplicationException("The specified objected could not be parsed from a string.");
        }
        public static object GetObjectFromString(string objectType, string data)
        {
            return GetObjectFromString(StringToType(objectType), data);
        }

        /// <summary>
        /// The indentation argument is not used here; null, which the reader makes of empty text,
        /// writes as empty text, bool as "1" or "0" to match the reader, and everything else
        /// through its own ToString, numbers in the invariant format.
        /// </summary>
        public static string GetStringFromObject(object obj, int indentation)
        {
            if (obj == null)
            {
                return "";
            }
            Type objectType = obj.GetType();
            if (objectType == typeof(bool))
            {
                if ((bool)obj == false)
                    return "0";
                else
                    return "1";
            }
            return Convert.ToString(obj, CultureInfo.InvariantCulture);
        }

        public static Type StringToType(string type)
        {
            // The name is lowercased first, so "Integer" and "INTEGER" both give int; any name not
            // listed throws.
            type = type.ToLower();

            if (type == "void")
                return typeof(void);
            if (type == "string" || type == "option" || type == "scene" ||  type == "target_destination")
                return typeof(string);
            if (type == "integer")
                return typeof(int);
            if (type == "float")
                return typeof(float);
            if (type == "bool")
                return typeof(bool);

            throw new ApplicationException("Unrecognized type string");
        }
    }
}

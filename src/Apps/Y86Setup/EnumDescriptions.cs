/*
 * Extension methods for enums: GetDescription returns the text of a value's Description attribute,
 * falling back to its name, and the other two take the values of a whole enum type.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace CytaRix.Apps.Y86Setup
{
    public static class EnumHelper
    {
        // gets the description associated with Enum element value.
        // must call: 
        //    string desc = engineeringMode.GetDescription();

        public static string GetDescription<T>(this T enumValue)
              where T : struct, IConvertible
        {
            // A struct type that is not an enum gives null.
            if (!typeof(T).IsEnum)
                return null;

            string description = enumValue.ToString();
            // A combined flags value prints as "A, B", which names no single field, so GetField
            // returns null and that text is returned unchanged.
            var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());

            if (fieldInfo != null)
            {
                var attrs = fieldInfo.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true);
                if (attrs != null && attrs.Length > 0)
                    description = ((System.ComponentModel.DescriptionAttribute)attrs[0]).Description;
            }

            return description;
        }
    }

    public static class EnumExtensions
    {
        // must call:
        //      enumValue.GetDescriptions();
        //      (will return IEnumerable<string>)
        public static IEnumerable<string> GetDescriptions(this System.Enum enumType)
        {
            return Enum.GetNames(enumType.GetType());
        }
        // must call: 
        //      typeof(DeviceOp).EnumDescriptions();
        public static IEnumerable<string> EnumDescriptions(this Type t)
        {
            // A null type throws NullReferenceException and a non-enum type InvalidCastException,
            // both before any names are read.
            if (t == null)
                throw new NullReferenceException();

            if (!t.IsEnum)
                throw new InvalidCastException("Object is not an Enumeration");

            return Enum.GetNames(t);
        }

    }
}

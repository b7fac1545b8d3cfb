using System;
using System.ComponentModel;
using System.Linq;

namespace CommonResources
{
    /// <summary>
    /// Helpers shared by the program's modules
    /// </summary>
    public class CommonFunctions
    {
        /// <summary>
        /// Get the [DefaultValue] string of an enum item
        /// </summary>
        /// <param name="Item">The enum item</param>
        /// <returns>The DefaultValue string, null when the item has none</returns>
        public string GetEnumDefaultValue(Enum Item)
        {
            DefaultValueAttribute Attr = (DefaultValueAttribute)Attribute.GetCustomAttribute(Item.GetType().GetField(Item.ToString()), typeof(DefaultValueAttribute));
            return (Attr == null) ? null : Convert.ToString(Attr.Value);
        }

        /// <summary>
        /// Get the item of an enum type whose [DefaultValue] is the given string
        /// </summary>
        /// <param name="DefaultValue">The DefaultValue to look for</param>
        /// <param name="EnumType">The enum type</param>
        /// <returns>The enum item, null when none has that DefaultValue</returns>
        public object GetEnumItemFromDefaultValue(string DefaultValue, Type EnumType)
        {
            return Enum.GetValues(EnumType).Cast<Enum>().FirstOrDefault(x => GetEnumDefaultValue(x) == DefaultValue);
        }
    }
}

/*
 * Turns an enum value into the text of its DescriptionAttribute, falling back to the member name
 * when there is none.
 */
using System;
using System.ComponentModel;

namespace Integrator.Presentation.SyncSettings
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Generic form limited to enums; for example, OneCProtocolVersion.V31.GetDescription()
        /// returns "3.1".
        /// </summary>
        public static string GetDescription<T>(this T value)
            where T : Enum
        {
            return value.ToDescription();
        }

        public static string ToDescription(this Enum en)
        {
            var type = en.GetType();
            var memInfo = type.GetMember(en.ToString());

            // An undefined number or a combined flag value has no member of that name, so its
            // ToString text is returned.
            if (memInfo.Length == 0)
            {
                return en.ToString();
            }

            var attrs = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

            // A member without a Description also falls back to its name.
            return attrs.Length == 0 ? en.ToString() : ((DescriptionAttribute)attrs[0]).Description;
        }
    }
}

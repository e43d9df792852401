using System;
using CommonLib.Datatypes;

namespace CommonLib
{
    public static class DataTypes
    {
        /// <summary>
        /// Maps the description's dataType text to the type its values are read and written as,
        /// e.g. "INT16" gives short; unknown or missing text gives null.
        /// </summary>
        public static Type GetType(string dataType)
        {
            switch (dataType?.ToUpperInvariant())
            {
                case "INT16":
                    return typeof(short);
                case "UINT16":
                    return typeof(ushort);
                case "INT4U":
                    return typeof(Int4U);
                case "INT8U":
                    return typeof(Int8U);
                case "BOOL":
                    return typeof(bool);
                default:
                    return null;
            }
        }
    }
}

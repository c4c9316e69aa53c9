using System.ComponentModel;

using RSMinerve.Base.Converters;

namespace RSMinerve.Base
{
    /// <summary>
    /// Each value carries its own description text, so looking up a value by description returns
    /// that value.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionConverter))]
    public enum FileFormatEnum
    {
        [Description("Unknown file format")]
        Unknown,
        [Description("RS model file (*.rsm)")]
        RSM,
        [Description("CSV file (*.csv)")]
        CSV,
        [Description("JSON file (*.json)")]
        JSON,
        [Description("RS Dataset (*.dsx)")]
        DSX,
        [Description("binary file (*.dsb)")]
        DSB,
        [Description("text file (*.dst)")]
        DST,
        [Description("RS Database (*.dbx)")]
        DBX,
        [Description("binary file (*.dbb)")]
        DBB,
        [Description("text file (*.dbt)")]
        DBT
    }
}

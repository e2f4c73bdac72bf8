/*
 * Small helpers: a date as dd/MM/yyyy HH:mm:ss text that does not depend on the current culture,
 * an enum's Description text with its name as fallback, single quotes doubled for SQL string
 * literals, and the first cell of a DataTable read as a typed value.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;

namespace InovarMais.Core.Extensions
{
    public static class GeneralExtensions
    {
        public static string To_ddmmyyyyhhmmss(this DateTime data)
        {
            return data.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string GetDescription(this Enum valor)
        {
            var campo = valor.GetType().GetField(valor.ToString());
            var descricao = campo == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(campo, typeof(DescriptionAttribute));
            // Members without the attribute fall back to ToString, as do values with no matching
            // field, such as a combined flags value whose text is "A, B".
            return descricao?.Description ?? valor.ToString();
        }

        public static string EscapeToSql(this string texto)
        {
            return texto?.Replace("'", "''");
        }
    }
}

namespace InovarMais.Core.Extensions.Data
{
    public static class DataExtensions
    {
        // primeira célula da primeira linha, default quando não há ou é nula
        public static T FirstCell<T>(this DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0 || dt.Columns.Count == 0)
                return default(T);
            var valor = dt.Rows[0][0];
            if (valor == null || valor == DBNull.Value)
                return default(T);
            if (valor is T)
                return (T)valor;
            // Nullable targets convert to their underlying type, so a decimal 5 read as int? goes
            // through ChangeType to int 5 and is then boxed as int?; text that does not parse
            // throws.
            return (T)Convert.ChangeType(valor, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

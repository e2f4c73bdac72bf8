// Replacement for ExcelDataReader.DataSet (AsDataSet), written for this project.
using System;
using System.Data;

namespace ExcelDataReader
{
    public static class ExcelDataReaderExtensions
    {
        // uma DataTable por folha, uma DataRow por linha lida (vazias incluídas), DBNull nas células vazias
        public static DataSet AsDataSet(this IExcelDataReader reader)
        {
            var ds = new DataSet();
            reader.Reset();
            do
            {
                var tabela = new DataTable(reader.Name);
                while (reader.Read())
                {
                    var valores = new object[reader.FieldCount];
                    for (var i = 0; i < valores.Length; i++)
                    {
                        if (i == tabela.Columns.Count)
                            tabela.Columns.Add("Column" + i, typeof(object));
                        valores[i] = reader.GetValue(i) ?? DBNull.Value;
                    }
                    tabela.Rows.Add(valores);
                }
                ds.Tables.Add(tabela);
            } while (reader.NextResult());
            return ds;
        }
    }
}

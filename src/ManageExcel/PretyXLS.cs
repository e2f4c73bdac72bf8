/*
 * Builds an in-memory .xls workbook with NPOI. CreatSingleShet must run before AddRow, which
 * writes into the sheet it created and advances a shared row counter. AddRow places its cells from
 * left to right and merges each cell across its Colunas. Fonts and styles are cached per colour
 * and alignment pair, so repeated combinations share one style. AsByteArray serializes every sheet
 * created so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace ManageExcel
{
    // Folha .xls (HSSF): a primeira linha fica vazia, as linhas são acrescentadas a partir da segunda
    public class PretyXLS
    {
        public class Cell
        {
            public string Texto { get; }
            public int Colunas { get; }
            public short Cor { get; }
            public HorizontalAlignment Alinhamento { get; }

            // colunas: quantas colunas a célula ocupa; cor: índice da cor do texto
            public Cell(string texto, int colunas, short cor, HorizontalAlignment alinhamento)
            {
                Texto = texto;
                Colunas = colunas;
                Cor = cor;
                Alinhamento = alinhamento;
            }
        }

        private readonly HSSFWorkbook _livro = new HSSFWorkbook();
        private readonly Dictionary<string, ICellStyle> _estilos = new Dictionary<string, ICellStyle>();
        private ISheet _folha;
        private int _linha;

        public void CreatSingleShet(string nome)
        {
            _folha = _livro.CreateSheet(nome);
            // Calling this again adds a further sheet to the same workbook and restarts the row
            // counter; earlier sheets remain in the output.
            _linha = 1;
        }

        // altura: altura da linha em pontos
        public void AddRow(Cell[] cells, int height)
        {
            var linha = _folha.CreateRow(_linha);
            linha.HeightInPoints = height;
            var coluna = 0;
            foreach (var c in cells)
            {
                var celula = linha.CreateCell(coluna);
                celula.SetCellValue(c.Texto);
                celula.CellStyle = Estilo(c.Cor, c.Alinhamento);
                // Example: cells with Colunas 2, 1 and 3 fill columns 0-1 (merged), 2, and 3-5
                // (merged); a Colunas of 0 or less still advances one column and merges nothing.
                if (c.Colunas > 1)
                    _folha.AddMergedRegion(new CellRangeAddress(_linha, _linha, coluna, coluna + c.Colunas - 1));
                coluna += Math.Max(1, c.Colunas);
            }
            _linha++;
        }

        public byte[] AsByteArray()
        {
            using (var ms = new MemoryStream())
            {
                _livro.Write(ms);
                return ms.ToArray();
            }
        }

        private ICellStyle Estilo(short cor, HorizontalAlignment alinhamento)
        {
            // The key is the colour index plus the alignment name, for example "10|Center".
            // Caching matters because the .xls format caps how many fonts and cell styles a
            // workbook may hold.
            var chave = cor + "|" + alinhamento;
            if (!_estilos.TryGetValue(chave, out var estilo))
            {
                var fonte = _livro.CreateFont();
                fonte.Color = cor;
                estilo = _livro.CreateCellStyle();
                estilo.SetFont(fonte);
                estilo.Alignment = alinhamento;
                _estilos[chave] = estilo;
            }
            return estilo;
        }
    }
}

/*
 * Produces Excel workbooks as byte arrays through PretyXLS, plus a few file, JSON and list
 * helpers. The import templates contain only a header row taken from the model's FieldsHeader. The
 * exports repeat that header row and then add one row per record, built from ExportToArray and
 * loaded from the matching data service. All rows use the same default colour and general
 * alignment. GetTemplate maps a TemplatesImportacoes value to one of the template builders.
 * ReturnAsFile then wraps any resulting bytes in a Nancy download response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using static ServiceStack.StringExtensions;
using System.Collections;
using System.IO;
using ManageExcel;
using System.Data;
using NPOI.SS.UserModel;
using Nancy;
using Elmah;
using System.Web;
using Correio.Api.Enums;


namespace Correio.Api.DataServices
{
    public class Utils
    {
        public static byte[] GetTemplate(TemplatesImportacoes tipo)
        {
            switch (tipo)
            {
                case TemplatesImportacoes.TemplateImportacaoTipos:
                    return TemplateImportacaoTipos();
                case TemplatesImportacoes.TemplateImportacaoClassificacoes:
                    return TemplateImportacaoClassificacoes();
                case TemplatesImportacoes.TemplateImportacaoEntidades:
                    return TemplateImportacaoEntidades();
                case TemplatesImportacoes.TemplateImport:
                    return TemplateImportacao();
                // Enum values without a template give null, so callers must check before sending
                // the bytes.
                default:
                    return null;
            }
        }

        public static byte[] TemplateImportacaoTipos()
        {
            var defaultColour = IndexedColors.Automatic.Index;
            var defaultAlignment = HorizontalAlignment.General;

            var xls = new PretyXLS();
            xls.CreatSingleShet("Tipos");

            var header = Models.Tipo.FieldsHeader();

            xls.AddRow(header.Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);

            return xls.AsByteArray();
        }

        public static byte[] TiposToExcel()
        {
            var defaultColour = IndexedColors.Automatic.Index;
            var defaultAlignment = HorizontalAlignment.General;

            var xls = new PretyXLS();
            xls.CreatSingleShet("Tipos");

            var header = Models.Tipo.FieldsHeader();

            xls.AddRow(header.Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);

            // Records with ID 0 or lower and soft-deleted ones (Apagado) are left out, and rows
            // are sorted by Designacao.
            foreach (var item in DataServices.Services.TiposService.GetTipos().Where(x => x.ID > 0 && !x.Apagado).OrderBy(x => x.Designacao))
            {
                xls.AddRow(item.ExportToArray().Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);
            }

            return xls.AsByteArray();
        }

        public static byte[] TemplateImportacaoClassificacoes()
        {
            var defaultColour = IndexedColors.Automatic.Index;
            var defaultAlignment = HorizontalAlignment.General;

            var xls = new PretyXLS();
            xls.CreatSingleShet("Classificacoes");

            var header = Models.Classificacao.FieldsHeader();

            xls.AddRow(header.Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);

            return xls.AsByteArray();
        }

        public static byte[] ClassificacoesToExcel()
        {
            var defaultColour = IndexedColors.Automatic.Index;
            var defaultAlignment = HorizontalAlignment.General;

            var xls = new PretyXLS();
            xls.CreatSingleShet("Classificacoes");

            var header = Models.Classificacao.FieldsHeader();

            xls.AddRow(header.Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);

            foreach (var item in DataServices.Services.ClassificacoesService.GetClassificacoes().Where(x => x.ID > 0 && !x.Apagado).OrderBy(x=> x.Designacao))
            {
                xls.AddRow(item.ExportToArray().Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);
            }

            return xls.AsByteArray();
        }

        public static byte[] TemplateImportacaoEntidades()
        {
            var defaultColour = IndexedColors.Automatic.Index;
            var defaultAlignment = HorizontalAlignment.General;

            var xls = new PretyXLS();
            xls.CreatSingleShet("Entidades");

            // The template asks for FieldsHeader(true), while EntidadesToExcel uses the
            // parameterless overload, so the two headers may differ.
            var header = Models.Entidade.FieldsHeader(true);

            xls.AddRow(header.Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);

            return xls.AsByteArray();
        }

        /// <summary>
        /// Entities are exported with their responsaveis laid out sideways in a single row. The
        /// header therefore needs as many responsavel column groups as the entity with the most
        /// responsaveis.
        /// </summary>
        public static byte[] EntidadesToExcel() 
        {
            var list = DataServices.Services.EntidadesService.GetEntidades().Where(x => !x.Apagado && x.ID != 0).OrderBy(x => x.Designacao).ToList();
            var responsaveisBd = DataServices.Services.ResponsaveisService.GetResponsaveis().Where(x => !x.Apagado && x.ID != 0).ToList();

            var maxResponsaveis = 0;

            foreach (var ent in list)
            {
                // Each entity is linked to its responsaveis by IDentidade.ID. Entities with none
                // keep an empty list, and maxResponsaveis records the largest count seen.
                responsaveisBd.Where(x => x.IDentidade.ID == ent.ID).ToList().ForEach(s => { ent.Responsaveis.Add(s); });
                maxResponsaveis = ent.Responsaveis.Count > maxResponsaveis ? ent.Responsaveis.Count : maxResponsaveis;
            }

            var defaultColour = IndexedColors.Automatic.Index;
            var defaultAlignment = HorizontalAlignment.General;

            var xls = new PretyXLS();
            xls.CreatSingleShet("Entidades");

            var header = Models.Entidade.FieldsHeader();
            // For example, if the largest entity has 3 responsaveis, this appends
            // Responsavel.FieldsHeader three times after the entity columns. With no responsaveis
            // at all the loop does not run and only the entity header remains.
            for (int i = 0; i <= maxResponsaveis - 1; i++) { header = header.Concat(Models.Responsavel.FieldsHeader()).ToArray(); }

            xls.AddRow(header.Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);

            foreach (var item in list)
            {
                // Each row's width depends on ExportToArray of that entity, so entities with fewer
                // responsaveis give shorter rows under the widest header.
                xls.AddRow(item.ExportToArray().Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);
            }

            return xls.AsByteArray();
        }

        public static byte[] TemplateImportacao()
        {
            var defaultColour = IndexedColors.Automatic.Index;
            var defaultAlignment = HorizontalAlignment.General;

            var xls = new PretyXLS();
            xls.CreatSingleShet("Correspondencias");

            var header = Models.Correspondencia.FieldsHeader();

            xls.AddRow(header.Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);

            return xls.AsByteArray();
        }

        public static byte[] CorrespondenciaToExcel()
        {
            var header = Models.Correspondencia.FieldsHeader();

            var defaultColour = IndexedColors.Automatic.Index;
            var defaultAlignment = HorizontalAlignment.General;

            var xls = new PretyXLS();
            xls.CreatSingleShet("Correspondencia");

            xls.AddRow(header.Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);

            // Unlike the other exports this applies no ID or Apagado filter. It sorts by Data,
            // newest first, with AnoCivil breaking ties.
            var list = DataServices.Services.CorrespondenciaService.GetCorrespondencias().OrderByDescending(x => x.Data).ThenBy(x => x.AnoCivil);

            foreach (var item in list)
            {
                xls.AddRow(item.ExportToArray().Select(x => new PretyXLS.Cell(x, 1, defaultColour, defaultAlignment)).ToArray(), 10);
            }

            return xls.AsByteArray();
        }

        /// <summary>
        /// Any exception from File.Delete yields false instead of propagating. A missing file in an
        /// existing folder returns true, because File.Delete does not throw in that case.
        /// </summary>
        public static bool DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Serializes only guid and name into an InfoFile JSON string; StringToInfoFile parses it
        /// back.
        /// </summary>
        public static string FileInfoToString(string rewrite, string name, string guid)
        {
            return new Models.InfoFile()
            {
                Guid = guid,
                OriginalName = name,
            }.ToJson();
        }

        public static Models.InfoFile StringToInfoFile(string s)
        {
            return s.FromJson<Models.InfoFile>();
        }

        internal static Response ReturnAsFile(byte[] file, string fileName)
        {
            // Nancy calls the Contents delegate when it writes the response, so the byte array is
            // captured and sent only then. The MIME type is chosen from the extension of fileName.
            return new Response
            {
                Headers = { { "Content-Disposition", $"attachment; filename={fileName}" } },
                ContentType = MimeTypes.GetMimeType(fileName),
                Contents = (stream) =>
                {
                    using (var writter = new BinaryWriter(stream))
                    {
                        // Disposing the BinaryWriter also flushes and closes the response stream
                        // Nancy passes in.
                        writter.Write(file);
                    }
                }
            };
        }

        /// <summary>
        /// Cuts the input into consecutive chunks of at most count items, keeping their order. For
        /// example, 4500 items with count 2000 give chunks of 2000, 2000 and 500. An empty input
        /// gives an empty outer list.
        /// </summary>
        public static List<List<T>> GetSplittedList<T>(IEnumerable<T> list, int count = 2000)
        {
            var listResult = new List<List<T>>();
            // Copying to a list first means the source is enumerated only once and GetRange can
            // slice by index.
            var listImut = list.ToList();
            var numeroRegistos = listImut.Count;
            for (var skip = 0; skip < numeroRegistos; skip += count)
            {
                var difCalcRegistros = numeroRegistos - skip;
                // The last chunk takes only what is left, so GetRange never reads past the end.
                var numeroRegistosSkip = count > difCalcRegistros ? difCalcRegistros : count;
                listResult.Add(listImut.GetRange(skip, numeroRegistosSkip));
            }

            return listResult;
        }

        /// <summary>
        /// Null-safe check: a null sequence counts as having no items rather than throwing.
        /// </summary>
        public static bool HasItems<T>(IEnumerable<T> ienumerable)
        {
            return (ienumerable != null && ienumerable.Any());
        }

        public static bool HasItems<T>(IEnumerable<T> ienumerable, Func<T, bool> predicate)
        {
            // Same null-safe rule; true only if some item matches the predicate.
            return (ienumerable != null && ienumerable.Any(predicate));
        }
    }
}
